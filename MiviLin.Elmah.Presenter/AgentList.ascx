<%@ Control Language="C#" AutoEventWireup="true" CodeBehind="AgentList.ascx.cs" Inherits="MiviLin.Elmah.Presenter.AgentList" %>
<h2>Agents</h2>
<table class="agents">
    <tr><th>Agent</th><th>Description</th><th>Created</th><th>Last heartbeat</th><th>Status</th></tr>
    <asp:Repeater ID="rptAgents" runat="server">
        <ItemTemplate>
            <tr class='<%# (bool) Eval("IsAlive") ? "alive" : "dead" %>'>
                <td><%# HttpUtility.HtmlEncode((string) Eval("Name")) %></td>
                <td><%# HttpUtility.HtmlEncode((string) Eval("Description")) %></td>
                <td><%# Eval("CreatedOn", "{0:g}") %></td>
                <td><%# Eval("LastHeartbeat", "{0:g}") %></td>
                <td><%# (bool) Eval("IsAlive") ? "Alive" : "Dead" %></td>
            </tr>
        </ItemTemplate>
    </asp:Repeater>
</table>
