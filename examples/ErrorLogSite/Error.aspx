<%@ Page Language="C#" Inherits="ErrorLogSite.ErrorPage" %>
<html>
<head><title>Error</title></head>
<body>
  <h1>Sorry, something went wrong</h1>
  <p>Issue id: <span id="issueId"><%= Server.HtmlEncode(IssueId) %></span></p>
</body>
</html>
