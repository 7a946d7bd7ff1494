/*
 * Drives each Updator job end to end against the CRM store. The constructor adds a country entity
 * with Belgium (prefix 32), Atlantis (prefix 999) and a saved query that selects prefix 999. LogIn
 * builds an Updator, calls Login and polls Finished, because the jobs report completion through
 * that flag rather than returning. Upload, state change and delete then read and write records
 * through the Updator, and the tests check the store afterwards. They also check the row and
 * column indexes of the events each job raises.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CrmStandIn;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Metadata;
using MiviLin.CRMUpdater.CRM;
using MiviLin.Tests.Crm;
using Xunit;

namespace MiviLin.Tests.CrmUpdater
{
    /// <summary>Each Updator job as the example program joins it: Updator → CrmServiceWrapper → the CRM stand-in.</summary>
    [Collection("CRM stand-in")]
    public class UpdatorTests : CrmTestData
    {
        /// <summary>
        /// These are the ids of the two countries stored by the constructor. Atlantis is the only
        /// one the saved query matches.
        /// </summary>
        readonly Guid m_belgium, m_atlantis;

        public UpdatorTests()
        {
            // The entity and its attributes are saved to the store before any record of that type
            // is stored.
            CrmStore store = CrmStore.Open();
            store.AddEntity("new_country");
            store.AddAttribute("new_country", "new_name", AttributeType.String);
            store.AddAttribute("new_country", "new_telephoneprefix", AttributeType.String);
            store.Save();
            m_belgium = Store("new_country", new StringProperty("new_name", "Belgium"), new StringProperty("new_telephoneprefix", "32"));
            m_atlantis = Store("new_country", new StringProperty("new_name", "Atlantis"), new StringProperty("new_telephoneprefix", "999"));
            // The query's fetch selects the country id and name, filtered on prefix "999", and its
            // layout shows the name cell.
            Store("userquery", new StringProperty("name", "Made-up countries"), new StringProperty("returnedtypecode", "10000"),
                new StringProperty("querytype", "0"), new StringProperty("layoutxml", "<grid><row><cell name=\"new_name\"/></row></grid>"),
                new StringProperty("fetchxml", "<fetch><entity name=\"new_country\"><attribute name=\"new_countryid\"/><attribute name=\"new_name\"/>"
                    + "<filter><condition attribute=\"new_telephoneprefix\" operator=\"eq\" value=\"999\"/></filter></entity></fetch>"));
        }

        static Updator LogIn(string server = "http://localhost:5555")
        {
            // The server argument lets a test pass an empty server to make the login fail.
            Updator updator = new Updator(new Connection("test", "administrator", "secret", "MIVILIN", server, "MiviLin", 0));
            updator.Login();
            Wait(updator);
            return updator;
        }

        static void Wait(Updator updator)
        {
            // If Finished does not become true within 30 seconds, the test fails instead of
            // blocking.
            Assert.True(SpinWait.SpinUntil(() => updator.Finished, 30000));
        }

        static List<string> Names(Updator updator)
        {
            // Passing null as the query reads every record of the entity. The names are sorted, so
            // results compare regardless of record order.
            return updator.GetRecords(null, "new_country").Rows.Cast<DataRow>().Select(r => (string)r["new_name"]).OrderBy(n => n).ToList();
        }

        [Fact]
        public void LoginReadsTheEntities()
        {
            Updator updator = LogIn();

            Assert.False(updator.Error);
            Assert.Equal("Initialization completed", updator.Status);
            Assert.Contains("new_country", updator.Entities);
        }

        [Fact]
        public void LoginWithEmptyServerFails()
        {
            Updator updator = LogIn("");

            // A failed login still ends with Finished set, which is why Wait succeeds and only the
            // Error flag shows the failure.
            Assert.True(updator.Error);
        }

        [Fact]
        public void GetRecordsOfQueryHasLayoutColumnsAndMatchingRows()
        {
            Updator updator = LogIn();

            QueryItem query = Assert.Single(updator.GetQueries("new_country"));
            DataTable table = updator.GetRecords(query, "new_country");

            // The columns follow the fetch's attributes, the id first and then the name. The id
            // comes back as a string, as the row check below shows.
            Assert.Equal(new[] { "new_countryid", "new_name" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            DataRow row = Assert.Single(table.Rows.Cast<DataRow>());
            Assert.Equal(new object[] { m_atlantis.ToString(), "Atlantis" }, row.ItemArray);
        }

        [Fact]
        public void UploadUpdatesKeyedRowsCreatesOthersAndReportsBadRows()
        {
            Updator updator = LogIn();
            // The records are turned into CSV text, one cell is changed as text, and the result is
            // parsed back into a table. The column order is id, name, prefix, which the added rows
            // follow.
            DataTable table = updator.GetRecords(null, "new_country").ToCsv('"', ';').Replace(";Belgium;", ";België;").FromCsv('"', ';');
            // A row with an unparsable id should be reported as an error, while a row with an
            // empty id should be created as a new record.
            table.Rows.Add("not-a-guid", "Bad", "1");
            table.Rows.Add("", "Narnia", "998");
            List<UpdaterErrorEventArgs> errors = new List<UpdaterErrorEventArgs>();
            List<int> uploaded = new List<int>();
            updator.ErrorOccurred += (s, e) => errors.Add(e);
            updator.RowUploadCompleted += (s, e) => { if (e.Message == null) uploaded.Add(e.RowIndex); };

            updator.UploadToCrm(table, "new_country");
            Wait(updator);

            UpdaterErrorEventArgs error = Assert.Single(errors);
            // The bad id sits in row 2, column 0, the key column, and it is the only error raised.
            Assert.Equal(2, error.RowIndex);
            Assert.Equal(0, error.ColumnIndex);
            // Rows 0, 1 and 3 report completion with no message, and row 2 does not.
            Assert.Equal(new[] { 0, 1, 3 }, uploaded);
            // Belgium was renamed in place rather than duplicated, Narnia was created, and "Bad"
            // never reached the store.
            Assert.Equal(new[] { "Atlantis", "België", "Narnia" }, Names(updator));
        }

        [Fact]
        public void ChangeStateSetsStateAndStatusOfContacts()
        {
            Guid contact = Store("contact", new StringProperty("lastname", "Peeters"));
            Updator updator = LogIn();
            // The state is given by its name and the status by its number. The stored record shows
            // that both are written, with the status stored as a Status value of 2.
            DataTable table = ("contactid;statecode;statuscode\r\n" + contact + ";Inactive;2").FromCsv('"', ';');

            updator.ChangeStateInCrm(table, "contact");
            Wait(updator);

            DynamicEntity stored = CrmStore.Open().Find("contact", contact);
            Assert.Equal("Inactive", stored.Properties["statecode"]);
            Assert.Equal(2, ((Status)stored.Properties["statuscode"]).Value);
        }

        [Fact]
        public void ChangeStateReportsEachFailingRowOnItsOwnRow()
        {
            Guid contact = Store("contact", new StringProperty("lastname", "Peeters"));
            Updator updator = LogIn();
            // The trailing line break adds no row, so three rows are reported. Row 0 has no valid
            // id, row 1 names a contact that was never stored, and only row 2 succeeds.
            DataTable table = ("contactid;statecode;statuscode\r\nnot-a-guid;Inactive;2\r\n" + Guid.NewGuid() + ";Inactive;2\r\n" + contact + ";Inactive;2\r\n").FromCsv('"', ';');
            List<string> rows = new List<string>();
            updator.RowUploadCompleted += (s, e) => rows.Add(e.RowIndex + ":" + (e.Message == null ? "done" : "error"));

            updator.ChangeStateInCrm(table, "contact");
            Wait(updator);

            Assert.Equal(new[] { "0:error", "1:error", "2:done" }, rows);
            Assert.Equal(2, updator.ErrorCounter);
            // Each failing row raises its own event and counts once, so two failures give an
            // ErrorCounter of 2.
            Assert.True(updator.Error);
        }

        [Fact]
        public void ChangeStateReadsTheKeyColumnOfEachEntity()
        {
            string[] entities = { "incident", "discounttype", "campaignresponse", "phonecall", "task" };
            Guid[] ids = entities.Select(e => Store(e, new StringProperty("subject", e))).ToArray();
            Updator updator = LogIn();

            for (int i = 0; i < entities.Length; i++)
            {
                // Each entity names its key column differently, so the CSV header is taken from
                // Metadata's PrimaryKey. The same Updator is reused, so ErrorCounter adds up over
                // all five entities and must still be 0 at the end.
                updator.ChangeStateInCrm((updator.Metadata[entities[i]].PrimaryKey + ";statecode;statuscode\r\n" + ids[i] + ";1;5").FromCsv('"', ';'), entities[i]);
                Wait(updator);

                Assert.Equal(5, ((Status)CrmStore.Open().Find(entities[i], ids[i]).Properties["statuscode"]).Value);
            }
            Assert.Equal(0, updator.ErrorCounter);
        }

        [Fact]
        public void DeleteAnsweredYesRemovesWhatTheQueryMatches()
        {
            Updator updator = LogIn();
            QueryItem query = updator.GetQueries("new_country").Single();
            // DeleteFromCrm asks for confirmation in a message box, so the answering thread has to
            // be started before the call.
            AnswerMessageBox(DialogResult.Yes);

            updator.DeleteFromCrm(query, "new_country");

            // Only Atlantis matched the query, so Belgium is all that remains.
            Assert.Equal(new[] { "Belgium" }, Names(updator));
        }

        [Fact]
        public void PropertyTypesMapToTextAndBack()
        {
            Guid id = Store("lead", new CrmBooleanProperty { Name = "donotphone", Value = new CrmBoolean(true) },
                new PicklistProperty { Name = "industrycode", Value = new Picklist { Value = 3 } },
                new UniqueIdentifierProperty { Name = "processid", Value = new UniqueIdentifier(m_belgium) },
                new LookupProperty("new_countryid", new Lookup("new_country", m_belgium)), new CrmNumberProperty { Name = "numberofemployees", Value = new CrmNumber(12) },
                new CrmMoneyProperty { Name = "revenue", Value = new CrmMoney(100) }, new CrmFloatProperty { Name = "address1_latitude", Value = new CrmFloat(50) },
                new CustomerProperty { Name = "customerid", Value = new Customer("account", m_belgium) });
            Updator updator = LogIn();
            DataTable table = updator.GetRecords(null, "lead");
            DataRow row = table.Rows[0];
            // Each property type is read as text. A boolean becomes "1", a picklist and numbers
            // become plain digits, a unique identifier becomes the guid, and a lookup becomes
            // "entity,guid".
            Assert.Equal(new object[] { "1", "3", m_belgium.ToString(), "new_country," + m_belgium, "12", "100", "50" },
                new[] { "donotphone", "industrycode", "processid", "new_countryid", "numberofemployees", "revenue", "address1_latitude" }.Select(c => row[c]));

            row["donotphone"] = "0";
            row["industrycode"] = "4";
            // Clearing a number and a customer field should remove them from the stored record, as
            // the last two checks show.
            row["numberofemployees"] = "";
            row["customerid"] = "";
            updator.UploadToCrm(table, "lead");
            Wait(updator);

            DynamicEntity stored = Assert.Single(CrmStore.Open().Records("lead"));
            Assert.False(((CrmBoolean)stored.Properties["donotphone"]).Value);
            Assert.Equal(4, ((Picklist)stored.Properties["industrycode"]).Value);
            // The lookup and unique identifier were not edited. They are written back from their
            // text form and must keep the Belgium id.
            Assert.Equal(m_belgium, ((Lookup)stored.Properties["new_countryid"]).Value);
            Assert.Equal(m_belgium, ((UniqueIdentifier)stored.Properties["processid"]).Value);
            Assert.False(stored.Properties.Contains("numberofemployees"));
            Assert.False(stored.Properties.Contains("customerid"));
        }

        /// <summary>Answers the next message box; starts an X server (Xvfb) for the test run when there is no display.</summary>
        static void AnswerMessageBox(DialogResult answer)
        {
            // Windows Forms needs a display. Once DISPLAY is set here, later calls in the same run
            // reuse the X server started now.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // The X server stops once this test process has ended.
                string script = "Xvfb -displayfd 1 -nolisten tcp & while kill -0 " + Process.GetCurrentProcess().Id + " 2>/dev/null; do sleep 1; done; kill $!; wait";
                Process xvfb = Process.Start(new ProcessStartInfo("sh", "-c \"" + script + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                // With -displayfd 1, Xvfb writes the number of the display it picked as the first
                // line on standard output, and that number becomes DISPLAY ":N".
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            }
            new Thread(() =>
            {
                Form box = null;
                // Waits up to 30 seconds for the first open form, which is taken to be the message
                // box.
                SpinWait.SpinUntil(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null, 30000);
                // DialogResult is set on the form's own thread through Invoke, which closes the
                // modal box with that answer. The thread is a background thread, so it does not
                // keep the process alive.
                box.Invoke((Action)(() => box.DialogResult = answer));
            }) { IsBackground = true }.Start();
        }
    }
}
