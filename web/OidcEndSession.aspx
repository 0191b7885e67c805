<%@ Page Language="C#" Inherits="NorsaNo.IdentityModel.OpenIDConnect.Endpoints.EndSessionEndpoint" %>
<% if (ShowConfirmation) { %><!DOCTYPE html>
<html>
<head><title>Sign out</title></head>
<body>
  <h1>Sign out</h1>
  <p>The sign-out request could not be confirmed, so you are still signed in.</p>
  <% if (!string.IsNullOrEmpty(RedirectUri)) { %><p><a href="<%= HttpUtility.HtmlAttributeEncode(RedirectUri) %>">Return to the application</a></p><% } %>
</body>
</html>
<% } %>
