/*
 * Sets up and fills the ELMAH test database for the logic tests. Create deletes the database file
 * and runs the schema script again. Execute runs SQL on the test database, or on another database
 * given by a connection string. ErrorXml builds an error document, and Log saves it through the
 * error service, as the web service does, and returns its id. The collection definition groups the
 * tests that share this database, so they do not run in parallel.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Xml;
using Elmah;
using MiviLin.Elmah.Data;
using MiviLin.Elmah.Logic;
using Xunit;

namespace MiviLin.Tests.ElmahLogic
{
    [CollectionDefinition("ElmahDatabase")]
    public class ElmahDatabaseCollection
    {
    }

    // The test database of App.config, made afresh from ElmahDatabase.sql; errors logged in the MiviLin.Elmah module's form.
    internal static class ElmahDatabase
    {
        /// <summary>
        /// The two user agents let tests log errors as a regular browser and as a web crawler.
        /// </summary>
        public const string Firefox = "Mozilla/5.0 Firefox/120.0";
        public const string Googlebot = "Mozilla/5.0 (compatible; Googlebot/2.1)";

        /// <summary>
        /// The schema script is read once, from the test output folder.
        /// </summary>
        public static readonly string Schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElmahLogic", "ElmahDatabase.sql"));

        public static void Create()
        {
            // File.Delete does not throw when the file is absent, so Create also works on the
            // first run.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elmah-test.db"));
            Execute(Schema);
        }

        // Runs the SQL on the test database, or on the one the connection string names (a site's).
        public static void Execute(string sql, string connectionString = null)
        {
            // The connection comes from the data provider, so it uses the provider and connection
            // string set in App.config.
            using (DbConnection connection = new ElmahDataProvider().Context.Connection)
            {
                // The connection string is replaced before Open, which lets a site's database get
                // the same schema.
                if (connectionString != null)
                    connection.ConnectionString = connectionString;
                connection.Open();
                DbCommand command = connection.CreateCommand();
                command.CommandText = sql;
                // The whole script is sent as one command.
                command.ExecuteNonQuery();
            }
        }

        public static string ErrorXml(Guid id, string application, string message, string url, string user,
            string userAgent, string address, DateTime time)
        {
            // Host, type, source, detail and status are fixed, so each error differs only in what
            // the caller passes.
            Error error = new Error
            {
                ApplicationName = application, HostName = "web01", Type = "System.InvalidOperationException",
                Message = message, Source = "App_Web", Detail = "at Page_Load()", User = user, Time = time, StatusCode = 500
            };
            // With a null url, no URL server variable is written, which gives an error without a
            // URL.
            if (url != null)
                error.ServerVariables.Add("URL", url);
            error.ServerVariables.Add("HTTP_USER_AGENT", userAgent);
            error.ServerVariables.Add("REMOTE_ADDR", address);
            StringWriter text = new StringWriter();
            using (XmlWriter writer = XmlWriter.Create(text))
            {
                // Error.ToXml writes only the error's content, so it is wrapped in an "error"
                // element that carries the id as errorId.
                writer.WriteStartElement("error");
                writer.WriteAttributeString("errorId", id.ToString());
                error.ToXml(writer);
                writer.WriteEndElement();
            }
            return text.ToString();
        }

        // Saves an error as the web service's LogError does.
        public static Guid Log(string application, string message, string url = "/Default.aspx", string user = "",
            string userAgent = Firefox, string address = "83.134.1.2", double minutesAgo = 10)
        {
            Guid id = Guid.NewGuid();
            // The time is set back by minutesAgo, which places the error inside or outside a
            // search time frame.
            string xml = ErrorXml(id, application, message, url, user, userAgent, address, DateTime.Now.AddMinutes(-minutesAgo));
            // The save must report Succeed, so a failed insert stops the test right there.
            Assert.Equal(LogStatus.Succeed, new MiviLinElmahErrorService().SaveError(xml, id));
            return id;
        }
    }
}
