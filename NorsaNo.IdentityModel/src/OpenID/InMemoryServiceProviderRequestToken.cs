using System;
using DotNetOpenAuth.OAuth.ChannelElements;

namespace NorsaNo.IdentityModel.OpenID
{
    /// <summary>
    /// In memory service provider request token
    /// </summary>
    public class InMemoryServiceProviderRequestToken : IServiceProviderRequestToken
    {
        /// <summary>
        /// Initializes a new instance of the InMemoryServiceProviderRequestToken class.
        /// </summary>
        public InMemoryServiceProviderRequestToken()
        {
            // CreatedOn is stamped with local time, as its property doc says, so code that ages or
            // expires request tokens must compare against DateTime.Now, not UtcNow. Local time
            // jumps an hour across a daylight-saving change, so an age computed from it can come
            // out an hour long or short.
            CreatedOn = DateTime.Now;
        }

        #region IServiceProviderRequestToken Members

        /// <summary>
        /// Gets the request token value.
        /// </summary>
        /// <value>Request token</value>
        public string Token { get; set; }

        /// <summary>
        /// Gets the consumer key.
        /// </summary>
        /// <value>Consumer key</value>
        public string ConsumerKey { get; set; }

        /// <summary>
        /// Gets the local date/time this token was created.
        /// </summary>
        /// <value>Date/time of creation</value>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Callback URL supplied by the Consumer.
        /// </summary>
        /// <value>Callback URL</value>
        public Uri Callback { get; set; }

        /// <summary>
        /// Verification code to be passed to the Consumer in the callback.
        /// </summary>
        /// <value>Verification code.</value>
        /// <remarks>This is set in the ServiceProvider's call to AuthorizeRequestToken</remarks>
        public string VerificationCode { get; set; }

        /// <summary>
        /// Gets the OAuth version the Consumer is using.
        /// </summary>
        public Version ConsumerVersion { get; set; }

        /// <summary>
        /// Gets or sets the token secret associated with this token.
        /// </summary>
        /// <value>Token secret</value>
        public string Secret { get; set; }

        // OAuth 1.0a extensions
        /// <summary>
        /// The scope of access for the token.
        /// </summary>
        /// <value>The scope of this authorization token.</value>
        /// <remarks>a URI identifying a service</remarks>
        public string Scope { get; set; }


        #endregion
    }
}
