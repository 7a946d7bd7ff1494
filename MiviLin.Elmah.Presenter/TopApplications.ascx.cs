/*
 * Loads the top applications from MiviLinElmahErrorService and binds them to rptApplications in
 * OnLoad, on first requests and postbacks alike.
 */
using System;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    public partial class TopApplications : System.Web.UI.UserControl
    {
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            var dataservice = new MiviLinElmahErrorService();
            var applications = dataservice.GetTopApplications();
            
            rptApplications.DataSource = applications;
            rptApplications.DataBind();
        }
    }
}
