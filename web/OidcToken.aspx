<%@ Page Language="C#" Inherits="NorsaNo.IdentityModel.OpenIDConnect.Endpoints.TokenEndpoint" %>
