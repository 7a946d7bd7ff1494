namespace MiviLin.Elmah.Presenter
{
    public partial class AgentList
    {
        protected global::System.Web.UI.WebControls.Repeater rptAgents;
    }
}
