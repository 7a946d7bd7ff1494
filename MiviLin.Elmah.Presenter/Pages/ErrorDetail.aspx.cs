/*
 * Loads the error named by the id query string into StoredError for the page markup. A missing or
 * unparsable id, or an id with no matching row, leaves StoredError null.
 */
using System;
using System.Linq;
using MiviLin.Elmah.Data;

namespace MiviLin.Elmah.Presenter
{
    public partial class ErrorDetail : System.Web.UI.Page
    {
        protected ELMAH_Error StoredError { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Guid id;
            if (Guid.TryParse(Request.QueryString["id"], out id))
            {
                StoredError = new ElmahDataProvider().Context.ELMAH_Errors.SingleOrDefault(error => error.ErrorId == id);
            }
        }
    }
}
