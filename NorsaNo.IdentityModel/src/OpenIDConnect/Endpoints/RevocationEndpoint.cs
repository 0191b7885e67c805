/*
 * Answers token revocation requests in the same shape as the other handler-backed endpoints. It
 * rejects a missing or disabled realm, then RevocationHandler extracts and validates the form and
 * headers. The body comes from ProduceResponseContent, and the status from mapping the handler's
 * Error through Constants.ErrorStatusCodeMapping. Exceptions become a server_error response.
 */
using System;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Handlers;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    public class RevocationEndpoint : EndpointBase
    {
        private readonly OpenIdConnectSection _oIdcService;
        private readonly RevocationHandler _revokeHandler;

        public RevocationEndpoint()
        {
            _oIdcService = RetrieveOpenIdConnectSection();
            _revokeHandler = new RevocationHandler(_oIdcService);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // A missing section throws on this line, so that case also ends as server_error.
                if (_oIdcService.Realm == null || !_oIdcService.Realm.Enabled)
                {
                    Debug.Show("[RevocationEndpoint].[OnInit]: Realm is disabled or not configured.");
                    WriteErrorResponse("invalid_request", "Realm is disabled or not configured", Constants.ErrorStatusCodeMapping["invalid_request"]);
                    return;
                }

                // Order matters: the handler validates only what ExtractParameters has stored.
                _revokeHandler.ExtractParameters(Request.Form, Request.Headers);
                _revokeHandler.ValidateParameters();

                // Error is read after ProduceResponseContent because C# evaluates arguments left
                // to right.
                WriteResponse(_revokeHandler.ProduceResponseContent(), Constants.ErrorStatusCodeMapping[_revokeHandler.Error]);
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[RevocationEndpoint].[OnInit]: Exception: {0}", ex.ToString()));
                WriteErrorResponse("server_error", "Unexpected error", Constants.ErrorStatusCodeMapping["server_error"]);
            }
        }
    }
}
