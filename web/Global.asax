<%@ Application Inherits="NorsaNo.Web.Global" Language="C#" %>
