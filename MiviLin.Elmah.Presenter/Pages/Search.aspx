<%@ Page Language="C#" %>
<%@ Register TagPrefix="mv" TagName="ErrorSearch" Src="~/ErrorSearch.ascx" %>
<!DOCTYPE html>
<html>
<head><title>MiviLin Elmah - Search</title><link rel="stylesheet" href="../Styles.css" /></head>
<body>
    <form id="form" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <h1>Search errors</h1>
        <p><a href="../Default.aspx">Dashboard</a></p>
        <mv:ErrorSearch ID="ErrorSearch" runat="server" />
    </form>
</body>
</html>
