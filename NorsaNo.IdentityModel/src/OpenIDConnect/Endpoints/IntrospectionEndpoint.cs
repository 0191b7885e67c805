/*
 * Answers token introspection requests. After the realm check, IntrospectionHandler reads the form
 * body and headers, validates them and produces the response body. Its Error value selects the
 * HTTP status through Constants.ErrorStatusCodeMapping. Any exception is logged and answered with
 * a server_error.
 */
using System;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;
using NorsaNo.IdentityModel.OpenIDConnect.Handlers;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    public class IntrospectionEndpoint : EndpointBase
    {
        private readonly OpenIdConnectSection _oIdcService;
        private readonly IntrospectionHandler _introspecHandler;

        public IntrospectionEndpoint()
        {
            _oIdcService = RetrieveOpenIdConnectSection();
            _introspecHandler = new IntrospectionHandler(_oIdcService);
        }

        protected override void OnInit(EventArgs e)
        {
            try
            {
                // A null section throws here and ends in the catch.
                if (_oIdcService.Realm == null || !_oIdcService.Realm.Enabled)
                {
                    Debug.Show("[IntrospectionEndpoint].[OnInit]: Realm is disabled or not configured.");
                    WriteErrorResponse("invalid_request", "Realm is disabled or not configured", Constants.ErrorStatusCodeMapping["invalid_request"]);
                    return;
                }

                // Extraction must come before validation, and both must finish before the response
                // is produced.
                _introspecHandler.ExtractParameters(Request.Form, Request.Headers);
                _introspecHandler.ValidateParameters();

                // C# evaluates arguments left to right, so Error is read only after
                // ProduceResponseContent has run.
                WriteResponse(_introspecHandler.ProduceResponseContent(), Constants.ErrorStatusCodeMapping[_introspecHandler.Error]);
            }
            catch (Exception ex)
            {
                Debug.Show(string.Format("[IntrospectionEndpoint].[OnInit]: Exception: {0}", ex.ToString()));
                WriteErrorResponse("server_error", "Unexpected error", Constants.ErrorStatusCodeMapping["server_error"]);
            }
        }
    }
}
