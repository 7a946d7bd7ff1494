/*
 * Exercises the presenter site over HTTP, using the errors and agent heartbeat that
 * PresenterSiteFixture sent through the web service. Each test reads pages with a Browser, and
 * some post the page's forms back. The same Browser instance keeps its cookies between calls, so a
 * saved filter or default comes back in later requests. The tests check the dashboard, message
 * grouping, form validation, profile storage and error detail by matching fragments of the
 * returned HTML. Filter reads the search form's current state into one string so that two page
 * states can be compared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text.RegularExpressions;
using MiviLin.Elmah.Logic;
using Xunit;

namespace MiviLin.Tests.Presenter
{
    /// <summary>
    /// The presenter's pages as a visitor gets them from the running site, for the errors the fixture logged.
    /// </summary>
    public class PresenterPagesTests : IClassFixture<PresenterSiteFixture>
    {
        private static readonly string Search = PresenterSiteFixture.SiteUrl + "Pages/Search.aspx";
        private readonly PresenterSiteFixture _site;

        /// <summary>
        /// xUnit passes the one fixture instance that all tests of this class share, so the sites
        /// start and the errors are logged only once.
        /// </summary>
        public PresenterPagesTests(PresenterSiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void Dashboard_ShowsTopApplicationsHealthAgentsAndLastErrors()
        {
            string html = new Browser().Get(PresenterSiteFixture.SiteUrl);

            Assert.Contains("<td>" + _site.App + "</td><td>3</td>", html);
            // 3 errors in 24 hours, average level (5 + 5 + 1) / 3, 2 messages (x 1.2): health 0.55, the first colour
            Assert.Matches(Regex.Escape(_site.App) + "</td>\\s*<td style='background-color:Green'>0.55</td>", html);
            // The agent whose heartbeat the fixture sent is expected in a row of class alive.
            Assert.Matches("<tr class='alive'>\\s*<td>" + _site.Agent + "</td>", html);
            Assert.Contains("ErrorDetail.aspx?id=" + _site.CartErrorId, html);
        }

        [Fact]
        public void Search_GroupsTheApplicationsErrorsByMessage()
        {
            string html = new Browser().Get(Search + "?app=" + _site.App + "&tf=1&gv=0");

            // Two of the fixture's errors share this message, so they fall into one group.
            Assert.Contains("Null reference in the cart <span class=\"count\">2 errors</span>", html);
            Assert.Contains("Timeout in the shop <span class=\"count\">1 errors</span>", html);
            // The page has one searchrow for each of the fixture's three errors.
            Assert.Equal(3, Regex.Matches(html, "class=\"searchrow\"").Count);
        }

        [Fact]
        public void Search_WithoutAnErrorLevelShowsTheValidatorsMessage()
        {
            var browser = new Browser();
            string html = browser.Get(Search + "?app=" + _site.App);
            var noLevel = new Dictionary<string, string>();
            // A null value makes Post leave these checkboxes out of the form, as a browser does
            // for unchecked boxes.
            for (int i = 0; i < 3; i++)
                noLevel["ErrorSearch$ErrorLevels$" + i] = null;

            html = browser.Post(Search, html, "ErrorSearch$Search", noLevel);

            Assert.Matches("id=\"ErrorSearch_ErrorLevelsValidator\"[^>]*>Select at least one error level.<", html);
            // Only the level validator fires, because the error types keep their checked boxes
            // from the first page.
            Assert.DoesNotMatch("id=\"ErrorSearch_ErrorTypesValidator\"[^>]*>Select", html);
        }

        [Fact]
        public void Search_StoresTheChosenFilterAsTheProfilesDefault()
        {
            var browser = new Browser();
            // The search is posted from the page that the same browser just fetched, so the post
            // carries that page's hidden fields.
            browser.Post(Search, browser.Get(Search + "?app=" + _site.App), "ErrorSearch$Search",
                new Dictionary<string, string> { { "ErrorSearch$Keyword", "cart" } });

            // The newest file in the profile folder is taken to be the one this post wrote.
            FileInfo profile = new DirectoryInfo(_site.ProfileFolder).GetFiles().OrderBy(file => file.LastWriteTimeUtc).Last();
            // The line holds space-separated tokens, and the third token is the Base64 of the
            // BinaryFormatter bytes of the stored filter.
            string saved = File.ReadAllLines(profile.FullName).Single(line => line.StartsWith("SearchFilters.DefaultSearchFilter ")).Split(' ')[2];
            Assert.Equal("cart", ((ErrorSearchFilter)new BinaryFormatter().Deserialize(new MemoryStream(Convert.FromBase64String(saved)))).Keyword);
        }

        [Fact]
        public void ErrorDetail_ShowsTheStoredFieldsAndXml()
        {
            string html = new Browser().Get(PresenterSiteFixture.SiteUrl + "Pages/ErrorDetail.aspx?id=" + _site.CartErrorId);

            Assert.Contains("<td>Null reference in the cart</td>", html);
            Assert.Contains("<td>" + _site.App + "</td>", html);
            Assert.Contains("&lt;value string=&quot;/cart.aspx&quot; /&gt;", html);
        }

        [Fact]
        public void SearchFilter_ComesFromTheQueryStringAndBackFromTheProfileByNameAndFsid()
        {
            var browser = new Browser();
            // Every filter value comes from the query string, and the expected string shows how
            // each one lands on the form.
            string html = browser.Get(Search + "?app=" + _site.App + "&tf=3&gv=1&el=4&et=2&ut=1&kw=cart");
            string filter = Filter(html);
            Assert.Equal(_site.App + "|Level3|Code|Anonymous|LastWeek|ExceptionType|cart", filter);
            Assert.Contains("Code <span class=\"count\">1 errors</span>", html);

            // Saves the current filter into the fourth named slot, under a name typed into that
            // slot's text box.
            html = browser.Post(Search, html, "ErrorSearch$SaveFilter4",
                new Dictionary<string, string> { { "ErrorSearch$tbSearchFilterName4", "Anonymous cart errors" } });
            Assert.Contains("Search filter is saved!", html);

            html = browser.Get(Search);
            Assert.Equal("Anonymous cart errors", Browser.Attribute(Regex.Match(html, "<input [^>]*tbSearchFilterName4[^>]*>").Value, "value"));
            // A plain visit shows the saved name but not the saved filter, so the slot does not
            // become the form's filter by itself.
            Assert.NotEqual(filter, Filter(html));

            // fsid=4 loads the filter in slot 4, which restores the applications, levels, types,
            // users, time frame, grouping and keyword.
            html = browser.Get(Search + "?fsid=4");
            Assert.Equal(filter, Filter(html));
            Assert.Contains("Code <span class=\"count\">1 errors</span>", html);
        }

        /// <summary>
        /// The filter the search form shows: applications, levels, types, users, time frame, grouping, keyword.
        /// </summary>
        private static string Filter(string html)
        {
            var parts = new List<string>();
            foreach (string list in new[] { "Applications", "ErrorLevels", "ErrorTypes", "UserTypes" })
                parts.Add(string.Join(",", Regex.Matches(html, "<input id=\"ErrorSearch_" + list + "_\\d+\"[^>]* checked=\"checked\" value=\"([^\"]*)\"")
                    .Cast<Match>().Select(match => match.Groups[1].Value)));
            foreach (string list in new[] { "TimeFrames", "ResultViews" })
                parts.Add(Regex.Match(html, "id=\"ErrorSearch_" + list + "\">[\\s\\S]*?selected=\"selected\" value=\"([^\"]*)\"").Groups[1].Value);
            // Absent keyword values join as empty strings.
            parts.Add(Browser.Attribute(Regex.Match(html, "<input [^>]*id=\"ErrorSearch_Keyword\"[^>]*>").Value, "value"));
            return string.Join("|", parts);
        }
    }
}
