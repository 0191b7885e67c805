/*
 * Serves user info requests. After the realm check, UserInfoEndpointHandler extracts the form
 * fields and headers, validates them and produces the response body. The HTTP status comes from
 * mapping the handler's Error through Constants.ErrorStatusCodeMapping. Any exception is logged
 * and turned into a server_error response.
 */
using System;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Handlers;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    public class UserInfoEndpoint : EndpointBase
    {
        private readonly OpenIdConnectSection _oIdcService;
        private readonly UserInfoEndpointHandler _userInfoHandler;

        public UserInfoEndpoint()
        {
            _oIdcService = RetrieveOpenIdConnectSection();
            _userInfoHandler = new UserInfoEndpointHandler(_oIdcService);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // A null section throws here, which the catch reports as server_error.
                if (_oIdcService.Realm == null || !_oIdcService.Realm.Enabled)
                {
                    Debug.Show("[UserInfoEndpoint].[OnInit]: Realm is disabled or not configured.");
                    WriteErrorResponse("invalid_request", "Realm is disabled or not configured", Constants.ErrorStatusCodeMapping["invalid_request"]);
                    return;
                }

                // Form and headers are the only inputs; ValidateParameters depends on this call
                // running first.
                _userInfoHandler.ExtractParameters(Request.Form, Request.Headers);
                _userInfoHandler.ValidateParameters();

                // ProduceResponseContent runs before Error is read, since C# evaluates arguments
                // left to right.
                WriteResponse(_userInfoHandler.ProduceResponseContent(), Constants.ErrorStatusCodeMapping[_userInfoHandler.Error]);
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[UserInfoEndpoint].[OnInit]: Exception: {0}.", ex.ToString()));
                WriteErrorResponse("server_error", "Unexpected error", Constants.ErrorStatusCodeMapping["server_error"]);
            }
        }
    }
}
