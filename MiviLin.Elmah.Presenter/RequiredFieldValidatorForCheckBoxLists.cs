/*
 * Validates on the server through EvaluateIsValid and, when client script is enabled, in the
 * browser through an embedded script. The script's function name is attached to the validator's
 * client element.
 */
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MiviLin.Elmah.Presenter
{
    /// <summary>
    /// Valid when at least one box of the check-box list in ControlToValidate is checked.
    /// </summary>
    public class RequiredFieldValidatorForCheckBoxLists : BaseValidator
    {
        private const string ScriptName = "MiviLin.Elmah.Presenter.RequiredFieldValidatorForCheckBoxLists.js";

        protected override bool ControlPropertiesValid()
        {
            // The ID is looked up in this validator's naming container, so ControlToValidate must
            // name a CheckBoxList in that same container.
            return NamingContainer.FindControl(ControlToValidate) is CheckBoxList;
        }

        protected override bool EvaluateIsValid()
        {
            var list = (CheckBoxList) NamingContainer.FindControl(ControlToValidate);
            return list.Items.Cast<ListItem>().Any(item => item.Selected);
        }

        protected override void OnPreRender(System.EventArgs e)
        {
            base.OnPreRender(e);

            if (EnableClientScript)
            {
                // Registers the embedded script using this type's assembly. The script must be
                // embedded and exposed as a web resource under exactly ScriptName.
                Page.ClientScript.RegisterClientScriptResource(GetType(), ScriptName);
            }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);

            if (RenderUplevel)
            {
                // This names the client function that ASP.NET's validation script calls for this
                // validator. The name must match the function defined in the registered script.
                Page.ClientScript.RegisterExpandoAttribute(ClientID, "evaluationfunction",
                                                           "RequiredFieldValidatorForCheckBoxListsIsValid", false);
            }
        }
    }
}
