<%@ Page Language="C#" Inherits="ErrorLogSite.DefaultPage" %>
<html>
<head><title>MiviLin.Elmah example</title></head>
<body>
  <h1>Throw an exception</h1>
  <ul>
    <li><a href="Default.aspx?throw=invalid">InvalidOperationException</a> (logged)</li>
    <li><a href="Default.aspx?throw=argument">ArgumentException</a> (logged)</li>
    <li><a href="Default.aspx?throw=notfound">HttpException 404</a> (dismissed by the errorFilter)</li>
  </ul>
</body>
</html>
