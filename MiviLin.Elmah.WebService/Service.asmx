<%@ WebService Language="C#" CodeBehind="Service.asmx.cs" Class="MiviLin.Elmah.WebService.Service" %>
