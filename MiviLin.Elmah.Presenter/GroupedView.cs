/*
 * Renders as a div whose children are rebuilt by Refresh from one search. Set SearchFilter before
 * calling Refresh. Refresh asks MiviLinElmahErrorService for records and builds, for each record,
 * a group div holding a header line and an ErrorSearchRow per error.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    /// <summary>
    /// Shows the errors of a search, a block per group (key, count, how long ago) with a row per error.
    /// </summary>
    public class GroupedView : WebControl
    {
        private const int MaximumRows = 100;

        public ErrorSearchFilter SearchFilter { get; set; }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Div; }
        }

        public void Refresh()
        {
            // Clearing first means repeated Refresh calls replace the groups instead of appending
            // to them.
            Controls.Clear();

            var dataService = new MiviLinElmahErrorService();
            SearchRecordCollection results = dataService.SearchErrors(SearchFilter, 0, MaximumRows);

            foreach (SearchRecord record in results.SearchRecords)
            {
                var group = new HtmlGenericControl("div");
                group.Attributes.Add("class", "searchgroup");

                var header = new HtmlGenericControl("div");
                header.Attributes.Add("class", "searchgroupheader");
                // The key is HTML-encoded because it is written as InnerHtml; the count and the
                // time text are built from numbers only.
                header.InnerHtml = string.Format("{0} <span class=\"count\">{1} errors</span>, the last {2} ago",
                                                 HttpUtility.HtmlEncode(record.Key), record.Count,
                                                 GetTimeAgo(record.MostRecent));
                group.Controls.Add(header);

                foreach (MiviLinElmahErrorFacade error in record.Errors)
                {
                    group.Controls.Add(new ErrorSearchRow {Error = error, CssClass = "searchrow"});
                }

                Controls.Add(group);
            }
        }

        /// <summary>
        /// Picks the largest whole unit and cuts off the fraction. For example, 2.7 days gives "2
        /// days", 5h40m gives "5 hours", 45m30s gives "45 minutes", and anything under a minute
        /// gives "0 minutes".
        /// </summary>
        private static string GetTimeAgo(TimeSpan span)
        {
            if (span.TotalDays >= 1)
            {
                return string.Format("{0} days", (int) span.TotalDays);
            }

            return span.TotalHours >= 1
                       ? string.Format("{0} hours", (int) span.TotalHours)
                       : string.Format("{0} minutes", (int) span.TotalMinutes);
        }
    }
}
