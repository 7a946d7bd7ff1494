/*
 * Load copies five appSettings values, keyed by the property names, into a new settings object,
 * and CrmServiceWrapper's parameterless constructor passes them on with Active Directory sign-in.
 */
using System.Configuration;

namespace MiviLin.CRM
{
    /// <summary>
    /// The CRM connection settings, read from the appSettings of the running program's config file.
    /// </summary>
    public class CrmConfiguration
    {
        public string Url { get; set; }
        public string Instance { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public static CrmConfiguration Load()
        {
            // A missing key gives null rather than an error, and the wrapper turns a null Url into
            // an empty server address, so both service addresses then begin at /MSCrmServices.
            return new CrmConfiguration
            {
                Url = ConfigurationManager.AppSettings["Url"],
                Instance = ConfigurationManager.AppSettings["Instance"],
                Domain = ConfigurationManager.AppSettings["Domain"],
                Username = ConfigurationManager.AppSettings["Username"],
                Password = ConfigurationManager.AppSettings["Password"]
            };
        }
    }
}
