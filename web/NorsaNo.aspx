<%@ Page Language="C#" Inherits="NorsaNo.Web.SignIn" %>
