// Stand-in for the ASP.NET SqlProfileProvider, which needs SQL Server: a ProfileProvider that keeps each
// visitor's serialized property values in one file under the site's App_Data/Profiles folder.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web.Hosting;
using System.Web.Profile;

namespace Stubs.ProfileStore
{
    public class FileProfileProvider : ProfileProvider
    {
        /// <summary>
        /// ApplicationName is kept but never read: GetFile builds the path from the user name
        /// alone, so all application names share one set of profile files, unlike
        /// SqlProfileProvider, which keeps profiles apart per application.
        /// </summary>
        public override string ApplicationName { get; set; }

        private static string GetFile(SettingsContext context)
        {
            string folder = HostingEnvironment.MapPath("~/App_Data/Profiles");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Uri.EscapeDataString((string) context["UserName"]) + ".txt");
        }

        // One line a property: name, "B" (byte[]) or "S" (string), the value in base64.
        private static Dictionary<string, object> Read(string file)
        {
            var values = new Dictionary<string, object>();
            if (!File.Exists(file))
            {
                return values;
            }
            foreach (string line in File.ReadAllLines(file))
            {
                string[] parts = line.Split(' ');
                byte[] bytes = Convert.FromBase64String(parts[2]);
                values[parts[0]] = parts[1] == "B" ? (object) bytes : System.Text.Encoding.UTF8.GetString(bytes);
            }
            return values;
        }

        public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context,
                                                                          SettingsPropertyCollection collection)
        {
            Dictionary<string, object> stored = Read(GetFile(context));
            var values = new SettingsPropertyValueCollection();
            foreach (SettingsProperty property in collection)
            {
                var value = new SettingsPropertyValue(property);
                object serialized;
                if (stored.TryGetValue(property.Name, out serialized))
                {
                    value.SerializedValue = serialized;
                    value.Deserialized = false;
                }
                value.IsDirty = false;
                values.Add(value);
            }
            return values;
        }

        public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection collection)
        {
            string file = GetFile(context);
            Dictionary<string, object> stored = Read(file);
            foreach (SettingsPropertyValue value in collection)
            {
                if (value.IsDirty && value.SerializedValue != null)
                {
                    stored[value.Name] = value.SerializedValue;
                }
            }
            var lines = new List<string>();
            foreach (KeyValuePair<string, object> pair in stored)
            {
                var bytes = pair.Value as byte[];
                lines.Add(pair.Key + (bytes != null
                                          ? " B " + Convert.ToBase64String(bytes)
                                          : " S " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes((string) pair.Value))));
            }
            File.WriteAllLines(file, lines.ToArray());
        }

        #region Profile management: not used by the site

        /// <summary>
        /// This and every other management method below throw NotSupportedException in this stub,
        /// whereas SqlProfileProvider deletes, counts, lists and searches the stored profiles.
        /// </summary>
        public override int DeleteProfiles(ProfileInfoCollection profiles)
        {
            throw new NotSupportedException();
        }

        public override int DeleteProfiles(string[] usernames)
        {
            throw new NotSupportedException();
        }

        public override int DeleteInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            throw new NotSupportedException();
        }

        public override int GetNumberOfInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection GetAllProfiles(ProfileAuthenticationOption authenticationOption, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection GetAllInactiveProfiles(ProfileAuthenticationOption authenticationOption, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection FindProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        public override ProfileInfoCollection FindInactiveProfilesByUserName(ProfileAuthenticationOption authenticationOption, string usernameToMatch, DateTime userInactiveSinceDate, int pageIndex, int pageSize, out int totalRecords)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
