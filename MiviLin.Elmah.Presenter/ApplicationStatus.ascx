<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="ApplicationStatus.ascx.cs" Inherits="MiviLin.Elmah.Presenter.ApplicationStatus" %>
<h2>Application health</h2>
<table class="health">
    <tr><th>Application</th><th>24 hours</th><th>48 hours</th><th>Week</th><th>Month</th></tr>
    <asp:Repeater ID="rptApplication" runat="server">
        <ItemTemplate>
            <tr>
                <td><%# HttpUtility.HtmlEncode((string) Eval("Name")) %></td>
                <td style='background-color:<%# GetStatusColor((double) Eval("Health24")) %>'><%# Eval("Health24", "{0:0.00}") %></td>
                <td style='background-color:<%# GetStatusColor((double) Eval("Health48")) %>'><%# Eval("Health48", "{0:0.00}") %></td>
                <td style='background-color:<%# GetStatusColor((double) Eval("HealthWeek")) %>'><%# Eval("HealthWeek", "{0:0.00}") %></td>
                <td style='background-color:<%# GetStatusColor((double) Eval("HealthMonth")) %>'><%# Eval("HealthMonth", "{0:0.00}") %></td>
            </tr>
        </ItemTemplate>
    </asp:Repeater>
</table>
