using System;
using DotNetOpenAuth.OAuth.ChannelElements;

namespace NorsaNo.IdentityModel.OpenID
{
    /// <summary>
    /// In memory service provider access token
    /// </summary>
    public class InMemoryServiceProviderAccessToken : IServiceProviderAccessToken
    {
        #region IServiceProviderAccessToken Members

        /// <summary>
        /// Gets the access token.
        /// </summary>
        /// <value>Access token</value>
        public string Token { get; set; }

        /// <summary>
        /// Gets the expiration date of the current access token.
        /// </summary>
        /// <value>Date of expiration</value>
        public DateTime? ExpirationDate { get; set; }

        /// <summary>
        /// Gets the username of the account the token grants access to.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets the roles that the Consumer may act on the User's behalf.
        /// </summary>
        public string[] Roles { get; set; }


        /// <summary>
        /// Gets the publicly visible scope of this token.
        /// </summary>
        public string PublicScope { get; set; }

        /// <summary>
        /// Gets the Token Secret.
        /// </summary>
        /// <value>Token secret</value>
        public string Secret { get; set; }

        /// <summary>
        /// Gets the scope of the access granted by this token.
        /// </summary>
        /// <value>Scope</value>
        /// <remarks>a URI identifying a service</remarks>
        public string Scope { get; set; }

        #endregion
    }
}
