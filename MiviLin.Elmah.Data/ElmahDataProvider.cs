/*
 * Lazily builds one ElmahDataContext per provider instance, and later reads of Context reuse it.
 * All queries through one instance therefore share a context and its change tracking.
 */
using System.Configuration;
using System.Data.Common;

namespace MiviLin.Elmah.Data
{
    /// <summary>
    /// Gives the ELMAH database: the connection string "MiviLinElmah" opened through the
    /// DbProviderFactory its providerName names.
    /// </summary>
    public class ElmahDataProvider
    {
        public const string ConnectionStringName = "MiviLinElmah";

        private ElmahDataContext _context;

        public ElmahDataContext Context
        {
            get
            {
                if (_context == null)
                {
                    // The MiviLinElmah entry must exist in the config; otherwise settings is null
                    // and the next line throws NullReferenceException.
                    ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConnectionStringName];
                    // The providerName must be registered with DbProviderFactories. The connection
                    // is created unopened.
                    DbConnection connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
                    connection.ConnectionString = settings.ConnectionString;
                    _context = new ElmahDataContext(connection);
                }
                return _context;
            }
        }
    }
}
