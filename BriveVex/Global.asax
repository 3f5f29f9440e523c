<%@ Application Codebehind="Global.asax.cs" Inherits="BriveVex.Global" Language="C#" %>
