namespace MiviLin.Elmah.Presenter
{
    public partial class ErrorSearch
    {
        protected global::System.Web.UI.WebControls.DropDownList TimeFrames;

        protected global::System.Web.UI.WebControls.DropDownList ResultViews;

        protected global::System.Web.UI.WebControls.TextBox Keyword;

        protected global::MiviLin.Elmah.Presenter.ImageCheckBoxList ErrorLevels;

        protected global::MiviLin.Elmah.Presenter.ImageCheckBoxList ErrorTypes;

        protected global::MiviLin.Elmah.Presenter.ImageCheckBoxList UserTypes;

        protected global::MiviLin.Elmah.Presenter.RequiredFieldValidatorForCheckBoxLists ErrorLevelsValidator;

        protected global::MiviLin.Elmah.Presenter.RequiredFieldValidatorForCheckBoxLists ErrorTypesValidator;

        protected global::MiviLin.Elmah.Presenter.RequiredFieldValidatorForCheckBoxLists UserTypesValidator;

        protected global::System.Web.UI.WebControls.Button Search;

        protected global::MiviLin.Elmah.Presenter.NiceCheckBoxList Applications;

        protected global::System.Web.UI.WebControls.Repeater Errors;

        protected global::MiviLin.Elmah.Presenter.GroupedView Results;
    }
}
