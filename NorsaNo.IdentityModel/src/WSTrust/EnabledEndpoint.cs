using System;
using MFA.Utilities;

namespace NorsaNo.IdentityModel.WSTrust
{
    /// <summary>
    /// One published endpoint, given either as an absolute URI or as a relative path. Each
    /// constructor sets only one of the two, and the other stays null.
    /// </summary>
    public class EnabledEndpoint
    {
        /// <summary>
        /// Mode is stored as given and not validated.
        /// </summary>
        public string Mode { get; set; }
        // 2005 (WSTrustFeb2005 Endpoints) OR 13 (WSTrust13)
        public string Version { get; set; }
        // relative path of endpoint
        public string EndpointPath { get; set; }
        // absolute URI of endpoint
        public Uri AbsoluteUri { get; set; }

        /// <summary>
        /// Use absolute URI
        /// </summary>
        public EnabledEndpoint(string mode, string version, Uri absoluteUri)
        {
            Mode = mode;
            Version = version;
            AbsoluteUri = absoluteUri;
        }

        /// <summary>
        /// Use path and build absolute URI later
        /// </summary>
        public EnabledEndpoint(string mode, string version, string path)
        {
            Mode = mode;
            Version = version;
            EndpointPath = path;
        }

        /// <summary>
        /// No Arg Constructor for serializer
        /// </summary>
        public EnabledEndpoint()
        {
        }
    }
}
