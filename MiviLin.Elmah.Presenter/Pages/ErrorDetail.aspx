<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ErrorDetail.aspx.cs" Inherits="MiviLin.Elmah.Presenter.ErrorDetail" %>
<!DOCTYPE html>
<html>
<head><title>MiviLin Elmah - Error</title><link rel="stylesheet" href="../Styles.css" /></head>
<body>
    <h1>Error</h1>
    <p><a href="../Default.aspx">Dashboard</a> | <a href="Search.aspx">Search errors</a></p>
    <% if (StoredError == null) { %>
    <p>No error with this id.</p>
    <% } else { %>
    <table class="detail">
        <tr><th>Id</th><td><%= StoredError.ErrorId %></td></tr>
        <tr><th>Time</th><td><%= StoredError.HappeningTime.ToString("g") %></td></tr>
        <tr><th>Application</th><td><%= HttpUtility.HtmlEncode(StoredError.ApplicationName) %></td></tr>
        <tr><th>Host</th><td><%= HttpUtility.HtmlEncode(StoredError.HostName) %></td></tr>
        <tr><th>Message</th><td><%= HttpUtility.HtmlEncode(StoredError.ErrorMessage) %></td></tr>
        <tr><th>Exception type</th><td><%= HttpUtility.HtmlEncode(StoredError.ExceptionType) %></td></tr>
        <tr><th>Source</th><td><%= HttpUtility.HtmlEncode(StoredError.Source) %></td></tr>
        <tr><th>User</th><td><%= HttpUtility.HtmlEncode(StoredError.UserName) %></td></tr>
        <tr><th>Status code</th><td><%= StoredError.StatusCode %></td></tr>
        <tr><th>Error level</th><td><%= StoredError.ErrorLevel %></td></tr>
        <tr><th>Error type</th><td><%= HttpUtility.HtmlEncode(StoredError.ErrorType) %></td></tr>
        <tr><th>Applied rules</th><td><%= HttpUtility.HtmlEncode(StoredError.AppliedRules) %></td></tr>
    </table>
    <h2>XML</h2>
    <pre><%= HttpUtility.HtmlEncode(StoredError.AllXml.ToString()) %></pre>
    <% } %>
</body>
</html>
