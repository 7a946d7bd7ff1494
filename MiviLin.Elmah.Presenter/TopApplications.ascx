<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="TopApplications.ascx.cs" Inherits="MiviLin.Elmah.Presenter.TopApplications" %>
<h2>Top applications (last 24 hours)</h2>
<table class="top">
    <tr><th>Application</th><th>Errors</th></tr>
    <asp:Repeater ID="rptApplications" runat="server">
        <ItemTemplate>
            <tr><td><%# HttpUtility.HtmlEncode((string) Eval("Key")) %></td><td><%# Eval("Value") %></td></tr>
        </ItemTemplate>
    </asp:Repeater>
</table>
