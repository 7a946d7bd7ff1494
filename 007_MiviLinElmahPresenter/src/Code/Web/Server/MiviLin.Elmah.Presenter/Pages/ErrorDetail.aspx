<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="ErrorDetail.aspx.cs" Inherits="MiviLin.Elmah.Presenter.ErrorDetail" %>
<!DOCTYPE html>
<html>
<head><title>MiviLin Elmah - Error</title><link rel="stylesheet" href="../Styles.css" /></head>
<body>
    <h1>Error</h1>
    <p><a href="../Default.aspx">Dashboard</a> | <a href="Search.aspx">Search errors</a></p>
    <% if (Error == null) { %>
    <p>No error with this id.</p>
    <% } else { %>
    <table class="detail">
        <tr><th>Id</th><td><%= Error.ErrorId %></td></tr>
        <tr><th>Time</th><td><%= Error.HappeningTime.ToString("g") %></td></tr>
        <tr><th>Application</th><td><%= HttpUtility.HtmlEncode(Error.ApplicationName) %></td></tr>
        <tr><th>Host</th><td><%= HttpUtility.HtmlEncode(Error.HostName) %></td></tr>
        <tr><th>Message</th><td><%= HttpUtility.HtmlEncode(Error.ErrorMessage) %></td></tr>
        <tr><th>Exception type</th><td><%= HttpUtility.HtmlEncode(Error.ExceptionType) %></td></tr>
        <tr><th>Source</th><td><%= HttpUtility.HtmlEncode(Error.Source) %></td></tr>
        <tr><th>User</th><td><%= HttpUtility.HtmlEncode(Error.UserName) %></td></tr>
        <tr><th>Status code</th><td><%= Error.StatusCode %></td></tr>
        <tr><th>Error level</th><td><%= Error.ErrorLevel %></td></tr>
        <tr><th>Error type</th><td><%= HttpUtility.HtmlEncode(Error.ErrorType) %></td></tr>
        <tr><th>Applied rules</th><td><%= HttpUtility.HtmlEncode(Error.AppliedRules) %></td></tr>
    </table>
    <h2>XML</h2>
    <pre><%= HttpUtility.HtmlEncode(Error.AllXml.ToString()) %></pre>
    <% } %>
</body>
</html>
