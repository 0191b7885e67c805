using System.Security.Cryptography.X509Certificates;
using System;
using DotNetOpenAuth.OAuth;
using DotNetOpenAuth.OAuth.ChannelElements;

namespace NorsaNo.IdentityModel.OpenID
{
    /// <summary>
    /// In-memory consumer description
    /// </summary>
    public class InMemoryConsumerDescription : IConsumerDescription
    {
        #region IConsumerDescription Members

        /// <summary>
        /// Gets the Consumer's key
        /// </summary>
        /// <value>Consumer key</value>
        public string Key { get; set; }

        /// <summary>
        /// Gets the Consumer's secret
        /// </summary>
        /// <value>Consumer secret</value>
        public string Secret { get; set; }

        /// <summary>
        /// Gets the Consumer's RSA public key certificate.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Gets the callback URI registered for this Consumer.
        /// </summary>
        /// <value>May be null.</value>
        public Uri Callback { get; set; }

        /// <summary>
        /// The format to use for generated verification_codes.
        /// </summary>
        public VerificationCodeFormat VerificationCodeFormat { get; set; }

        /// <summary>
        /// The length of verification code to generate.
        /// Longer codes are more crytographically secure, but may be too long to manually type.
        /// </summary>
        /// <remarks>
        /// 10 chars for alphanumeric is roughly 62 bits of entropy.
        /// 5 chars for numeric is between 16 and 17 bits of entropy.
        /// </remarks>
        public int VerificationCodeLength { get; set; }

        #endregion
    }



}
