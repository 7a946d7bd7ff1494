<%@ Page Language="C#" %>
<%@ Register TagPrefix="mv" TagName="TopApplications" Src="~/TopApplications.ascx" %>
<%@ Register TagPrefix="mv" TagName="Last100Errors" Src="~/Last100Errors.ascx" %>
<%@ Register TagPrefix="mv" TagName="ApplicationStatus" Src="~/ApplicationStatus.ascx" %>
<%@ Register TagPrefix="mv" TagName="AgentList" Src="~/AgentList.ascx" %>
<!DOCTYPE html>
<html>
<head><title>MiviLin Elmah - Dashboard</title><link rel="stylesheet" href="Styles.css" /></head>
<body>
    <form id="form" runat="server">
        <h1>MiviLin Elmah</h1>
        <p><a href="Pages/Search.aspx">Search errors</a></p>
        <mv:TopApplications ID="TopApplications" runat="server" />
        <mv:ApplicationStatus ID="ApplicationStatus" runat="server" />
        <mv:AgentList ID="AgentList" runat="server" />
        <mv:Last100Errors ID="Last100Errors" runat="server" />
    </form>
</body>
</html>
