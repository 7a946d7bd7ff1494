/*
 * Writes one icon wrapped in a span whose class is "searchimagecol" plus the lowercased
 * FloatDirection, for example "searchimagecol right".
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace MiviLin.Elmah.Presenter
{
    public class SearchImageColumn : WebControl
    {
        public enum Direction
        {
            Right,
            Left
        }

        public string ImageCss { get; set; }

        public string ImageSource { get; set; }

        public Direction FloatDirection { get; set; }

        /// <summary>
        /// Only the span is written; the control's own tag and its CssClass are not rendered.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            var span = new HtmlGenericControl("span");
            span.Attributes.Add("class", "searchimagecol " + FloatDirection.ToString().ToLowerInvariant());

            var htmlImage = new HtmlImage();
            // ImageSource is a file name resolved under ../img/ relative to the page.
            htmlImage.Src = "../img/" + ImageSource;
            htmlImage.Alt = ToolTip;
            htmlImage.Attributes.Add("title", ToolTip);
            htmlImage.Attributes.Add("class", ImageCss);
            span.Controls.Add(htmlImage);

            span.RenderControl(writer);
        }
    }
}
