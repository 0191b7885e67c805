/*
 * Serves the token endpoint. It rejects requests when the realm is missing or disabled. Otherwise
 * TokenEndpointHandler takes the form fields and headers, validates them and builds the JSON body.
 * The handler's Error picks the HTTP status from Constants.ErrorStatusCodeMapping, and any thrown
 * exception is logged and answered with server_error.
 */
using System;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Handlers;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    public class TokenEndpoint : EndpointBase
    {
        private readonly OpenIdConnectSection _oIdcService;
        private readonly TokenEndpointHandler _tokenHandler;

        public TokenEndpoint()
        {
            _oIdcService = RetrieveOpenIdConnectSection();
            _tokenHandler = new TokenEndpointHandler(_oIdcService);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // With no section loaded this dereference throws and the catch answers
                // server_error.
                if (_oIdcService.Realm == null || !_oIdcService.Realm.Enabled)
                {
                    Debug.Show("[TokenEndpoint].[OnInit]: Realm is disabled or not configured.");
                    WriteErrorResponse("invalid_request", "Realm is disabled or not configured", Constants.ErrorStatusCodeMapping["invalid_request"]);
                    return;
                }

                // Parameters are read from the posted form and headers, not the query string, and
                // must be extracted before validation.
                _tokenHandler.ExtractParameters(Request.Form, Request.Headers);
                _tokenHandler.ValidateParameters();

                // Because arguments are evaluated left to right, the status lookup uses Error as
                // it stands after the body is produced.
                WriteResponse(_tokenHandler.ProduceResponseContent(), Constants.ErrorStatusCodeMapping[_tokenHandler.Error]);
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[TokenEndpoint].[OnInit]: Exception: {0}", ex.ToString()));
                WriteErrorResponse("server_error", "Unexpected error", Constants.ErrorStatusCodeMapping["server_error"]);
            }
        }
    }
}
