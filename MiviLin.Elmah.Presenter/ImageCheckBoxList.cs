/*
 * A CheckBoxList that draws a picture beside each checkbox instead of its text label. RenderItem
 * builds an Image whose URL is ImageUrlPattern formatted with the item value and whose alt and
 * title are the item text, clears the item text so the base class renders a bare checkbox, then
 * writes the image after it. The assembly attribute exposes an embedded script for the
 * checkbox-list validator as a text/javascript web resource.
 */
using System.Security.Permissions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

[assembly: WebResource("MiviLin.Elmah.Presenter.RequiredFieldValidatorForCheckBoxLists.js", "text/javascript")]

namespace MiviLin.Elmah.Presenter
{
    [AspNetHostingPermission(SecurityAction.Demand, Level = AspNetHostingPermissionLevel.Minimal)]
    public sealed class ImageCheckBoxList : CheckBoxList
    {
        #region Fields

        private string _imageUrlPattern;
        private int _imageWidth;
        private int _imageHeight;

        #endregion

        #region Public Properties

        public string ImageUrlPattern
        {
            get
            {
                // A null or empty pattern becomes "{0}", so the item value itself is used as the
                // URL.
                if (string.IsNullOrEmpty(_imageUrlPattern))
                {
                    _imageUrlPattern = "{0}";
                }

                return _imageUrlPattern;
            }
            set { _imageUrlPattern = value; }
        }

        public int ImageWidth
        {
            get { return _imageWidth; }
            set { _imageWidth = value; }
        }

        public int ImageHeight
        {
            get { return _imageHeight; }
            set { _imageHeight = value; }
        }

        #endregion

        #region Overrides of CheckBoxList

        protected override void RenderItem(ListItemType itemType, int repeatIndex, RepeatInfo repeatInfo,
                                           HtmlTextWriter writer)
        {
            ListItem item = Items[repeatIndex];

            // With pattern "img/{0}.png" and value "Code", the image URL is img/Code.png.
            var img = new Image
                          {
                              ID = string.Format(item.Value),
                              ImageUrl = string.Format(ImageUrlPattern, item.Value),
                              AlternateText = item.Text
                          };
            img.Attributes.Add("title", item.Text);

            // Zero or negative sizes leave that dimension unset.
            if (_imageWidth > 0)
            {
                img.Width = _imageWidth;
            }
            if (_imageHeight > 0)
            {
                img.Height = _imageHeight;
            }

            item.Value = item.Value;
            // The text is cleared on the list item itself before the base call, and the image's
            // alt and title already carry it.
            item.Text = string.Empty;
            base.RenderItem(itemType, repeatIndex, repeatInfo, writer);

            img.RenderControl(writer);
        }

        #endregion
    }
}
