/*
 * Checks the daily and alert XML reports of ReportingHelper and the alive listing of AgentService
 * against errors and agents written to the test database. Each test starts after
 * ElmahDatabase.Create and logs errors through the statically imported Log, choosing application,
 * message, path, user, user agent and age. It then flattens the report's attributes to one string
 * with Attributes and compares that string whole, so the order of the elements matters as well as
 * their values.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using MiviLin.Elmah.Logic;
using Xunit;
using static MiviLin.Tests.ElmahLogic.ElmahDatabase;

namespace MiviLin.Tests.ElmahLogic
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so these tests do not interleave while
    /// each calls Create on the same database.
    /// </summary>
    [Collection("ElmahDatabase")]
    public class ReportingAndAgentTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test method, so Create runs once before each test.
        /// </summary>
        public ReportingAndAgentTests()
        {
            Create();
        }

        /// <summary>
        /// Joins the named attributes of each matching descendant with spaces, and the elements
        /// with " | ". For example, two url elements give "shop/cart.aspx 2 link1 | crm/login.aspx
        /// 1 link2". A missing attribute casts to null and joins as an empty string.
        /// </summary>
        private static string Attributes(XElement report, string element, params string[] names)
        {
            return string.Join(" | ", report.Descendants(element).Select(e => string.Join(" ", names.Select(n => (string)e.Attribute(n)))));
        }

        [Fact]
        public void DailyReport_HoldsApplicationsMessagesAndUrlsWithLinks()
        {
            DateTime after = DateTime.Now.AddHours(-1);
            // With nothing logged within the last hour, the report is null rather than an empty
            // element.
            Assert.Null(ReportingHelper.CreateDailyReportData("http://e", after));
            Log("shop", "Object reference not set", "/cart.aspx", minutesAgo: 5);
            Guid latest = Log("shop", "Object reference not set", "/cart.aspx", user: "piet", minutesAgo: 3);
            Guid timeout = Log("crm", new string('x', 120), "/login.aspx", minutesAgo: 2);
            // This error uses the imported user agent constant, and it is left out of every count
            // below: crm shows 1, not 2.
            Log("crm", "Crawled", "/robots.aspx", userAgent: Googlebot);
            // This error is 120 minutes old, which is before after, so it falls outside the
            // report.
            Log("crm", "Yesterday", "/old.aspx", minutesAgo: 120);

            XElement report = ReportingHelper.CreateDailyReportData("http://e", after);
            Assert.Equal("daily", (string)report.Attribute("name"));
            // Shop, with 2 errors, comes before crm, with 1, and each application links to the
            // search page for that application.
            Assert.Equal("shop 2 http://e/Pages/Search.aspx?app=shop&tf=1&gv=3&ut=15 | crm 1 http://e/Pages/Search.aspx?app=crm&tf=1&gv=3&ut=15",
                Attributes(report, "application", "name", "count", "link"));
            // The message's link goes to the newest error of its group (latest, not the
            // 5-minute-old one). The 120-character message is cut to 100 characters plus "...".
            Assert.Equal("Object reference not set 2 http://e/Pages/ErrorDetail.aspx?id=" + latest + " Code 5 | "
                + new string('x', 100) + "... 1 http://e/Pages/ErrorDetail.aspx?id=" + timeout + " Code 5",
                Attributes(report, "message", "name", "count", "link", "type", "level"));
            Assert.Equal("shop/cart.aspx 2 http://e/Pages/ErrorDetail.aspx?id=" + latest + " | crm/login.aspx 1 http://e/Pages/ErrorDetail.aspx?id=" + timeout,
                Attributes(report, "url", "name", "count", "link"));
        }

        [Fact]
        public void AlertReports_ForApplicationsOverTheAuthenticatedOrAnonymousThreshold()
        {
            Log("shop", "Object reference not set", minutesAgo: 5);
            Log("shop", "Object reference not set", minutesAgo: 4);
            Log("crm", "Timeout expired", user: "jan", minutesAgo: 3);
            Log("crm", "Crawled", userAgent: Googlebot, minutesAgo: 2);
            Log("intranet", "Old", user: "jan", minutesAgo: 90);

            // The cases show the third argument counting anonymous errors and the fourth counting
            // authenticated ones, with an equal count enough to alert. Shop has 2 anonymous errors
            // and crm has 1 authenticated error, so (3, 2) alerts neither, (2, 2) alerts shop and
            // (3, 1) alerts crm. The 90-minute-old error stays outside the 60.
            Assert.Empty(ReportingHelper.CreateAlertReportsData("http://e", 60, 3, 2));
            Assert.Equal(new[] { "shop" }, ReportingHelper.CreateAlertReportsData("http://e", 60, 2, 2).Keys);
            Assert.Equal(new[] { "crm" }, ReportingHelper.CreateAlertReportsData("http://e", 60, 3, 1).Keys);
            XElement crm = ReportingHelper.CreateAlertReportsData("http://e", 60, 2, 1)["crm"];
            Assert.Equal("alert crm", crm.Attribute("name").Value + " " + crm.Attribute("application").Value);
            // Crm's report lists only the authenticated message, not the error logged with the
            // imported user agent.
            Assert.Equal("Timeout expired 1", Attributes(crm, "message", "name", "count"));
            Assert.StartsWith("http://e/Pages/ErrorDetail.aspx?id=", (string)crm.Element("messages").Element("message").Attribute("link"));
        }

        [Fact]
        public void Agents_ListedAliveOrDead()
        {
            DateTime created = new DateTime(2026, 1, 2, 3, 4, 5);
            new AgentService().Save(new MiviLin.Elmah.Data.Agent { Id = Guid.NewGuid(), Name = "web01", CreatedOn = created, IsActive = true, LastHeartBeat = DateTime.Now });
            new AgentService().Save(new MiviLin.Elmah.Data.Agent { Id = Guid.NewGuid(), Name = "web02", CreatedOn = created, IsActive = true, LastHeartBeat = DateTime.Now.AddMinutes(-2) });

            // Both agents are active and differ only in heartbeat age. The names are sorted, so
            // the order the service returns does not matter.
            Assert.Equal(new[] { "web01 True", "web02 False" },
                new AgentService().GetAllAgents(2, 30000).Select(a => a.Name + " " + a.IsAlive).OrderBy(a => a));
        }
    }
}
