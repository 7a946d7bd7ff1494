namespace MiviLin.Elmah.Presenter
{
    public partial class Last100Errors
    {
        protected global::System.Web.UI.WebControls.Repeater rptErrors;
    }
}
