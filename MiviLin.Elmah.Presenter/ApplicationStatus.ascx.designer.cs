namespace MiviLin.Elmah.Presenter
{
    public partial class ApplicationStatus
    {
        protected global::System.Web.UI.WebControls.Repeater rptApplication;
    }
}
