/*
 * Renders one search result as a single link to the error's detail page. Render builds a HyperLink
 * to ErrorDetail.aspx carrying the error id, fills it with four text spans for time, host,
 * application and message, then three SearchImageColumn icons for user type, error level and error
 * type, and writes the whole tree straight to the output. These child controls are created on each
 * render and never join the page's control tree, so they hold no state across postbacks.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    public class ErrorSearchRow : WebControl
    {

        public MiviLinElmahErrorFacade Error { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            // With no Error set, nothing at all is written.
            if (Error != null)
            {
                // The anchor takes the row's own CssClass; the row's own tag is never rendered, so
                // this is where that styling ends up.
                var hyperLink = new HyperLink
                                    {
                                        NavigateUrl = "../Pages/ErrorDetail.aspx?id=" + Error.Id,
                                        ToolTip = "Detailed view",
                                        CssClass = CssClass
                                    };

                var dateSpan = new HtmlGenericControl("span");
                dateSpan.Attributes.Add("class", "searchcol1");
                // The "g" format gives the short date and short time in the current culture; the
                // three text fields below are HTML-encoded because they carry text taken from the
                // error record.
                dateSpan.InnerHtml = Error.HappeningTime.ToString("g");

                var hostSpan = new HtmlGenericControl("span");
                hostSpan.Attributes.Add("class", "searchcol2");
                hostSpan.InnerHtml = HttpUtility.HtmlEncode(Error.HostName);

                var applicationSpan = new HtmlGenericControl("span");
                applicationSpan.Attributes.Add("class", "searchcol3");
                applicationSpan.InnerHtml = HttpUtility.HtmlEncode(Error.ApplicationName);

                var messageSpan = new HtmlGenericControl("span");
                messageSpan.Attributes.Add("class", "searchcol4");
                messageSpan.InnerHtml = HttpUtility.HtmlEncode(Error.ErrorMessage);

                // Each icon's ToolTip becomes both its alt and title text inside
                // SearchImageColumn, and its image file name comes from the matching Utility
                // helper.
                var userTypeImage = new SearchImageColumn
                                        {
                                            ToolTip = Error.UserInfo,
                                            CssClass = "searchimagecol",
                                            FloatDirection = SearchImageColumn.Direction.Right,
                                            ImageCss = "imgicon",
                                            ImageSource = Utility.GetUserImageName(Error.UserType)
                                        };

                var errorLevelImage = new SearchImageColumn
                                          {
                                              ToolTip = "Error level: " + Error.ErrorLevel,
                                              CssClass = "searchimagecol",
                                              FloatDirection = SearchImageColumn.Direction.Right,
                                              ImageCss = "imgicon",
                                              ImageSource =
                                                  Utility.GetErrorLevelImageName(Error.ErrorLevel)
                                          };

                var errorTypeImage = new SearchImageColumn
                                         {
                                             ToolTip = "Error type: " + Error.ErrorType,
                                             CssClass = "searchimagecol",
                                             FloatDirection = SearchImageColumn.Direction.Right,
                                             ImageCss = "imgicon",
                                             ImageSource = Utility.GetErrorTypeImageName(Error.ErrorType)
                                         };

                // Text spans are added before the icons, so they are written first inside the
                // anchor.
                hyperLink.Controls.Add(dateSpan);
                hyperLink.Controls.Add(hostSpan);
                hyperLink.Controls.Add(applicationSpan);
                hyperLink.Controls.Add(messageSpan);

                hyperLink.Controls.Add(userTypeImage);
                hyperLink.Controls.Add(errorLevelImage);
                hyperLink.Controls.Add(errorTypeImage);

                hyperLink.RenderControl(writer);
            }
        }

    }
}
