<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="Last100Errors.ascx.cs" Inherits="MiviLin.Elmah.Presenter.Last100Errors" %>
<%@ Register TagPrefix="mv" Namespace="MiviLin.Elmah.Presenter" Assembly="MiviLin.Elmah.Presenter" %>
<h2>Last 100 errors</h2>
<div class="errors">
    <asp:Repeater ID="rptErrors" runat="server">
        <ItemTemplate>
            <mv:ErrorSearchRow runat="server" CssClass="searchrow" Error='<%# Container.DataItem %>' />
        </ItemTemplate>
    </asp:Repeater>
</div>
