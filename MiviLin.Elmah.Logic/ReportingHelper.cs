/*
 * Turns error counts from a shared error service into XML report data. CreateDailyReportData
 * builds one report with per-application, per-message and per-URL counts, each linked to an ELMAH
 * web page. CreateAlertReportsData builds one alert report for each application that
 * GetApplicationsToAlert picks by comparing recent counts with thresholds. Every method uses the
 * single static service instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MiviLin.Elmah.Data;
using MiviLin.Elmah;
using System.Xml.Linq;

namespace MiviLin.Elmah.Logic
{
    public static class ReportingHelper
    {
        private static MiviLinElmahErrorService service = new MiviLinElmahErrorService();

        /// <summary>
        /// after is the lower time bound for all three service queries. Returns null when all three
        /// sections are empty, so callers must check for null before using the report.
        /// </summary>
        public static XElement CreateDailyReportData(string elmahBaseUrl, DateTime after)
        {
            if (elmahBaseUrl == null) { throw new ArgumentNullException("elmahBaseUrl"); }

            // {0} is filled with the URL-encoded application name; the other query values stay
            // fixed.
            string urlAppTempl = elmahBaseUrl + "/Pages/Search.aspx?app={0}&tf=1&gv=3&ut=15"; //href
            string urlMsgTempl = elmahBaseUrl + "/Pages/ErrorDetail.aspx?id={0}"; //href

            // applications
            IDictionary<string, int> appErrCount = service.GetErrorCountGroupedByApplication(after);
            XElement xAppErrs = new XElement("applications");
            foreach (KeyValuePair<string, int> item in appErrCount)
            {
                // The application name is URL-encoded so that spaces or ampersands in it cannot
                // break the query string.
                xAppErrs.Add( new XElement("application", 
                    new XAttribute("name", item.Key),
                    new XAttribute("count", item.Value),
                    new XAttribute("link", String.Format(urlAppTempl, System.Web.HttpUtility.UrlEncode(item.Key)))));
            }

            // messages
            IDictionary<ELMAH_Error, int> grpMsgErrs = service.GetMessageErrorCounts(after);
            XElement xMsgErrs = new XElement("messages");
            foreach (KeyValuePair<ELMAH_Error, int> item in grpMsgErrs)
            {
                // Messages over 100 characters are cut to their first 100 characters plus "...",
                // so a 250-character message becomes 103 characters long.
                xMsgErrs.Add( new XElement("message", 
                    new XAttribute("name", item.Key.ErrorMessage.Length > 100 ? (item.Key.ErrorMessage.Substring(0, 100) + "...") : item.Key.ErrorMessage),
                    new XAttribute("count", item.Value),
                    new XAttribute("link", String.Format(urlMsgTempl, item.Key.ErrorId.ToString("D"))),
                    new XAttribute("type", item.Key.ErrorType),
                    new XAttribute("level", item.Key.ErrorLevel)));
            }

            // urls
            IList<UrlErrorCount> grpUrlErrs = service.GetUrlErrorCountsForMessagesGroupedByUrl(after);
            XElement xUrlErrs = new XElement("urls");
            foreach (UrlErrorCount item in grpUrlErrs)
            {
                // The name joins the application name and the URL with no separator; the link
                // opens the detail page of the error held in the UrlErrorCount.
                xUrlErrs.Add(new XElement("url",
                    new XAttribute("name", item.Error.ApplicationName + item.Url),
                    new XAttribute("count", item.ErrorCount),
                    new XAttribute("link", String.Format(urlMsgTempl, item.Error.ErrorId.ToString("D")))));
            }
    
            // Both times use day/month/year with a 24-hour clock; "to" is read here, just after
            // the queries have run.
            return (!xAppErrs.HasElements && !xMsgErrs.HasElements && !xUrlErrs.HasElements) ? null : new XElement("report",
                                    new XAttribute("name", "daily"),
                                    new XAttribute("from", after.ToString("dd/MM/yyyy HH:mm")),
                                    new XAttribute("to", DateTime.Now.ToString("dd/MM/yyyy HH:mm")),
                                    xAppErrs,
                                    xMsgErrs,
                                    xUrlErrs);
        }

        /// <summary>
        /// Returns reports keyed and sorted by application name; unlike the daily report, it
        /// returns an empty list, never null, when no application qualifies.
        /// </summary>
        public static SortedList<string,XElement> CreateAlertReportsData(string elmahBaseUrl, int minutes, int alertAnonymousErrorCount, int alertAuthenticatedErrorCount)
        {
            if (elmahBaseUrl == null) { throw new ArgumentNullException("elmahBaseUrl"); }

            SortedList<string, XElement> reports = new SortedList<string, XElement>();
            string urlMsgTempl = elmahBaseUrl + "/Pages/ErrorDetail.aspx?id={0}";

            // application
            IList<string> applications = GetApplicationsToAlert(minutes, alertAnonymousErrorCount, alertAuthenticatedErrorCount);
            foreach (string application in applications)
            {
                //messages
                XElement messages = new XElement("messages");
                // The window start is read from DateTime.Now again here, a moment after the start
                // that GetApplicationsToAlert used.
                IDictionary<ELMAH_Error, int> msgErrs = service.GetApplicationMessageErrorCount(DateTime.Now.AddMinutes(-minutes), application);
                foreach (KeyValuePair<ELMAH_Error,int> item in msgErrs)
                {
                    messages.Add( new XElement("message",
                        new XAttribute("name", item.Key.ErrorMessage.Length > 100 ? item.Key.ErrorMessage.Substring(0,100) + "..." : item.Key.ErrorMessage),
                        new XAttribute("count", item.Value),
                        new XAttribute("link", String.Format(urlMsgTempl, item.Key.ErrorId.ToString("D"))),
                        new XAttribute("type", item.Key.ErrorType),
                        new XAttribute("level", item.Key.ErrorLevel)));
                }

                // Add would throw on a duplicate key, but GetApplicationsToAlert never lists an
                // application twice.
                reports.Add(application, new XElement("report",
                    new XAttribute("name", "alert"),
                    new XAttribute("application", application),  
                    messages));
            }
            return reports;
        }

        /// <summary>
        /// Counts from the service queried with true are checked against
        /// alertAuthenticatedErrorCount first, then counts queried with false against
        /// alertAnonymousErrorCount. With thresholds 5 and 20, an application with 6 of the first
        /// count is picked in the first pass, and one with 4 and 25 is picked in the second.
        /// </summary>
        private static IList<string> GetApplicationsToAlert(int minutes, int alertAnonymousErrorCount, int alertAuthenticatedErrorCount)
        {
            List<string> applications = new List<string>();

            // first authticated error count
            DateTime after = DateTime.Now.AddMinutes(-minutes);
            IDictionary<string, int> appErrCounts = service.GetApplicationErrorCount(after, true);
            foreach (KeyValuePair<string, int> item in appErrCounts)
            {
                // The comparison uses >=, so a threshold of 0 selects every application the
                // service returns.
                if (!applications.Contains(item.Key) && item.Value >= alertAuthenticatedErrorCount)
                {
                    applications.Add(item.Key);
                }
            }
            // then anonymous error count
            appErrCounts = service.GetApplicationErrorCount(after, false);
            foreach (KeyValuePair<string, int> item in appErrCounts)
            {
                // The Contains check skips names already picked in the first pass, so first-pass
                // picks come first in the list.
                if (!applications.Contains(item.Key) && item.Value >= alertAnonymousErrorCount)
                {
                    applications.Add(item.Key);
                }
            }

            return applications;
        }
    }
}
