<%@ Application Codebehind="Global.asax.cs" Inherits="Mimerex.ServiceDesk.ServiceDeskWebApp.MvcApplication" Language="C#" %>
