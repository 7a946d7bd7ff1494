/*
 * On the first request only, loads the latest errors from MiviLinElmahErrorService and binds them
 * to rptErrors; postbacks do not rebind.
 */
using System;
using MiviLin.Elmah.Logic;

namespace MiviLin.Elmah.Presenter
{
    public partial class Last100Errors : System.Web.UI.UserControl
    {

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!Page.IsPostBack)
            {
                var dataService = new MiviLinElmahErrorService();
                var records = dataService.GetLast100Errors();

                rptErrors.DataSource = records;
                rptErrors.DataBind();
            }
        }

    }
}
