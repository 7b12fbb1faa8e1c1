<%@ Application Codebehind="Global.asax.cs" Inherits="Web.Dicom.Server.WebApiApplication" Language="C#" %>
