/*
 * Fetches every agent from AgentService during Init, on first requests and postbacks alike, and
 * binds the list to the rptAgents repeater.
 */
using System;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    public partial class AgentList : System.Web.UI.UserControl
    {
        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);

            var agentService = new AgentService();

            System.Collections.Generic.IList<Agent> agents = agentService.GetAllAgents(null, null);

            rptAgents.DataSource = agents;
            rptAgents.DataBind();
        }
           
    }
}
