using System.Web;
using System.Web.UI;
using System.Configuration;
using System.Threading;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Endpoints
{
    /// <summary>
    /// Base page for all OIDC endpoints. It provides the shared config lookup and JSON response
    /// writing.
    /// </summary>
    public class EndpointBase : Page
    {
        /// <summary>
        /// This function reads the open id connect configuration
        /// </summary>
        protected OpenIdConnectSection RetrieveOpenIdConnectSection()
        {
            // Returns null if the section is missing or is not an OpenIdConnectSection. Callers
            // must handle a null result.
            return ConfigurationManager.GetSection("openIDConnect") as OpenIdConnectSection;
        }

        /// <summary>
        /// This function writes error messages
        /// </summary>
        protected void WriteErrorResponse(string error, string errorMessage, int httpStatusCode)
        {
            // The values are inserted without JSON escaping, so a quote in either argument would
            // produce invalid JSON.
            var errorResponse = string.Format("{{\"error\" : \"{0}\", \"error_description\" : \"{1}\"}}", error, errorMessage);
            WriteResponse(errorResponse, httpStatusCode);
        }

        /// <summary>
        /// This function write response to the client
        /// </summary>
        protected void WriteResponse(string responseValue, int httpStatusCode)
        {
            try
            {
                Response.StatusCode = httpStatusCode;
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.Cache.SetNoStore();
                Response.ContentType = "application/json";
                Response.Write(responseValue);
                // Flush, then SuppressContent and CompleteRequest, so the page markup is not
                // rendered after the JSON and no thread abort is needed.
                Response.Flush();
                Response.SuppressContent = true;

                HttpContext.Current.ApplicationInstance.CompleteRequest();
            }
            catch (ThreadAbortException) { /* we can safely ignore this type of exception */ }
        }
    }
}
