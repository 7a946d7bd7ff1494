namespace MiviLin.Elmah.Presenter
{
    public partial class TopApplications
    {
        protected global::System.Web.UI.WebControls.Repeater rptApplications;
    }
}
