/*
 * Covers the CSV extensions and saved connections of the updater. A DataTable written with ToCsv
 * and read back with FromCsv keeps its column names and every field, including delimiters, quotes
 * and line breaks. Connections saved with Connection.Save load back field by field, with the
 * password not stored as plain text.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using MiviLin.CRMUpdater.CRM;
using Xunit;

namespace MiviLin.Tests.CrmUpdater
{
    public class CsvTests
    {
        [Fact]
        public void CsvRoundTripKeepsDelimitersQuotesAndLineBreaksInFields()
        {
            DataTable table = new DataTable();
            table.Columns.Add("name");
            table.Columns.Add("remark");
            table.Rows.Add("Van Eecke; Brouwerij", "said \"yes\"\nthen left");
            table.Rows.Add("Peeters", null);
            table.Rows.Add("\"quoted\"", "last");

            // Both calls take the same quote character and delimiter. The first line holds the
            // column names, and the rows follow in order.
            DataTable back = table.ToCsv('"', ';').FromCsv('"', ';');

            Assert.Equal(new[] { "name", "remark" }, back.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // The null remark of "Peeters" reads back as an empty field, while the embedded
            // semicolon, doubled quotes and newline survive the round trip.
            Assert.Equal(new[] { "Van Eecke; Brouwerij|said \"yes\"\nthen left", "Peeters|", "\"quoted\"|last" },
                back.Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1]));
        }
    }

    [Collection("CRM stand-in")]
    public class ConnectionTests : IDisposable
    {
        readonly string m_folder = Path.Combine(Path.GetTempPath(), "connections-" + Guid.NewGuid());
        readonly string m_previous = Environment.CurrentDirectory;

        public ConnectionTests()
        {
            Directory.CreateDirectory(m_folder);
            Environment.CurrentDirectory = m_folder;
        }

        public void Dispose()
        {
            // The previous directory is restored before the folder is deleted, because a folder
            // cannot be removed while it is the working directory.
            Environment.CurrentDirectory = m_previous;
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void SavedConnectionsLoadBackWithThePasswordEncrypted()
        {
            Connection.Save(new[] { new Connection("prod", "administrator", "s3cret!", "MIVILIN", "http://crm:5555", "MiviLin", 1) }.ToList());

            Connection loaded = Assert.Single(Connection.Load());

            Assert.Equal(new object[] { "prod", "administrator", "s3cret!", "MIVILIN", "http://crm:5555", "MiviLin", 1 },
                new object[] { loaded.Label, loaded.UserName, loaded.Password, loaded.Domain, loaded.Server, loaded.Instance, loaded.Authentication });
            // Reading the file by its relative name shows where Save wrote it, and that the
            // password text does not appear in it.
            Assert.DoesNotContain("s3cret!", File.ReadAllText("Connections.xml"));
        }

        [Fact]
        public void MissingConnectionsFileLoadsNone()
        {
            // The temporary folder starts empty, so Load gets no file and returns an empty list
            // instead of failing.
            Assert.Empty(Connection.Load());
        }
    }
}
