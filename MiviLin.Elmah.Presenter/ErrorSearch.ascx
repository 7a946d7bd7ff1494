<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ErrorSearch.ascx.cs" Inherits="MiviLin.Elmah.Presenter.ErrorSearch" %>
<%@ Register TagPrefix="mv" Namespace="MiviLin.Elmah.Presenter" Assembly="MiviLin.Elmah.Presenter" %>
<div class="searchform">
    <div><b>Applications</b>
        <mv:NiceCheckBoxList ID="Applications" runat="server" RepeatDirection="Horizontal" RepeatColumns="4" />
    </div>
    <div>
        <b>Time frame</b> <asp:DropDownList ID="TimeFrames" runat="server" />
        <b>Group by</b> <asp:DropDownList ID="ResultViews" runat="server" />
        <b>Keyword</b> <asp:TextBox ID="Keyword" runat="server" />
        <asp:Button ID="Search" runat="server" Text="Search" OnClick="Search_Click" />
    </div>
    <div>
        <b>Error levels</b>
        <mv:ImageCheckBoxList ID="ErrorLevels" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow" ImageUrlPattern="../img/{0}.png" ImageWidth="16" ImageHeight="16" />
        <mv:RequiredFieldValidatorForCheckBoxLists ID="ErrorLevelsValidator" runat="server" ControlToValidate="ErrorLevels" Display="Dynamic" CssClass="validator" ErrorMessage="Select at least one error level." />
        <b>Error types</b>
        <mv:ImageCheckBoxList ID="ErrorTypes" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow" ImageUrlPattern="../img/{0}.png" ImageWidth="16" ImageHeight="16" />
        <mv:RequiredFieldValidatorForCheckBoxLists ID="ErrorTypesValidator" runat="server" ControlToValidate="ErrorTypes" Display="Dynamic" CssClass="validator" ErrorMessage="Select at least one error type." />
        <b>Users</b>
        <mv:ImageCheckBoxList ID="UserTypes" runat="server" RepeatDirection="Horizontal" RepeatLayout="Flow" ImageUrlPattern="../img/{0}.png" ImageWidth="16" ImageHeight="16" />
        <mv:RequiredFieldValidatorForCheckBoxLists ID="UserTypesValidator" runat="server" ControlToValidate="UserTypes" Display="Dynamic" CssClass="validator" ErrorMessage="Select at least one user type." />
    </div>
    <table class="savedfilters">
        <tr><th colspan="3">Saved search filters</th></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName1" runat="server" /></td><td><asp:Button ID="SaveFilter1" runat="server" Text="Save" CommandArgument="1" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=1">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName2" runat="server" /></td><td><asp:Button ID="SaveFilter2" runat="server" Text="Save" CommandArgument="2" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=2">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName3" runat="server" /></td><td><asp:Button ID="SaveFilter3" runat="server" Text="Save" CommandArgument="3" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=3">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName4" runat="server" /></td><td><asp:Button ID="SaveFilter4" runat="server" Text="Save" CommandArgument="4" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=4">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName5" runat="server" /></td><td><asp:Button ID="SaveFilter5" runat="server" Text="Save" CommandArgument="5" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=5">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName6" runat="server" /></td><td><asp:Button ID="SaveFilter6" runat="server" Text="Save" CommandArgument="6" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=6">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName7" runat="server" /></td><td><asp:Button ID="SaveFilter7" runat="server" Text="Save" CommandArgument="7" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=7">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName8" runat="server" /></td><td><asp:Button ID="SaveFilter8" runat="server" Text="Save" CommandArgument="8" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=8">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName9" runat="server" /></td><td><asp:Button ID="SaveFilter9" runat="server" Text="Save" CommandArgument="9" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=9">Use</a></td></tr>
        <tr><td><asp:TextBox ID="tbSearchFilterName10" runat="server" /></td><td><asp:Button ID="SaveFilter10" runat="server" Text="Save" CommandArgument="10" OnClick="SaveFilter_Click" /></td><td><a href="?fsid=10">Use</a></td></tr>
    </table>
</div>
<mv:GroupedView ID="Results" runat="server" CssClass="results" />
