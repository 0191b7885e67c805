/*
 * Issues WS-Trust tokens after its own gatekeeping. BeginIssue prefers a username supporting token
 * and runs checks on it in order: IP analysis of the forwarded and client addresses, the request
 * blocking engine, a license check with one refresh attempt, and password validation with optional
 * throttling. The first failure throws an access-denied fault. Scope, issuer and output claims
 * come from SASetting, and the scope and claims steps complete synchronously through
 * CompletedTypedAsyncResult. Failures are audited and logged as failed transactions, and EndIssue
 * logs the successful one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel;
using System.IdentityModel.Configuration;
using System.IdentityModel.Protocols.WSTrust;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Claims;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Web.Security;
using MFA.Utilities;
using MFA.WebControls;
using MFA.WebControls.Interfaces;
using NorsaNo.AnalyzeEngine;
using NorsaNo.AnalyzeEngine.State;
using NorsaNo.Environment;
using NorsaNo.Foundation;
using NorsaNo.Foundation.Interface;
using NorsaNo.IdentityModel.RequestBlocking;
using Net.NorsaNo.Transaction;
using Math = System.Math;
using System.Configuration;
using System.Web;
using System.Net;
using System.IO;


namespace NorsaNo.IdentityModel.WSTrust
{
    internal class WSTrustSecurityTokenService : SecurityTokenService
	{
		/// <summary>
		/// Header carrying the client IP as forwarded by a proxy; it is read for IP analysis and
		/// copied into audit parameters.
		/// </summary>
		private const string X_MS_KEY = "X-MS-Forwarded-Client-IP";
		private const string REMOTE_ADDR = "REMOTE_ADDR";

		private string _userId;

		public WSTrustSecurityTokenService(SecurityTokenServiceConfiguration config)
			: base(config)
		{

		}

		public override RequestSecurityTokenResponse Issue(ClaimsPrincipal principal, RequestSecurityToken request)
		{
			// Runs the async pair back to back, so the synchronous path goes through the same
			// checks.
			return EndIssue(BeginIssue(principal, request, null, null));
		}

		public override IAsyncResult BeginIssue(ClaimsPrincipal principal, RequestSecurityToken request, AsyncCallback callback, object state)
		{
			var supportingTokens = OperationContext.Current.IncomingMessageProperties.Security.IncomingSupportingTokens;
			// A username token is chosen even if it is not first; otherwise the first supporting
			// token is taken, but only a username token enters the checks below.
			var supportingToken = supportingTokens.FirstOrDefault(t => t.SecurityToken is UserNameSecurityToken) ?? supportingTokens.FirstOrDefault();
			Debug.Show($"[WSTrustSecurityTokenService].[BeginIssue]: Incoming token type {supportingToken?.GetType()}");

			if (supportingToken?.SecurityToken is UserNameSecurityToken userNameToken)
			{
				// The stripped name is used for validation and throttling, while audit entries
				// keep the name as sent.
				string username = GetUserIdDirtyFix(userNameToken.UserName);

				RequestBlockingSection requestBlockingSection = ConfigurationManager.GetSection("requestBlockingSection") as RequestBlockingSection;

				// IP analysis only runs when the requestBlockingSection exists and enables it.
				if (requestBlockingSection != null && requestBlockingSection.UseAnalyzeEngine)
				{
					var ipAddress = string.IsNullOrEmpty(GetIpFromRequestHeader()) ? "" : GetIpFromRequestHeader();
					
					// Example: forwarded header "A, B" plus client address C gives "A, B,C", so A,
					// B and C are each analyzed. With no header the string starts with a comma,
					// and the empty entry is skipped.
					var ipAddresses = ipAddress.Split(',').ToList();
					foreach(var ip in ipAddresses)
					{
						string ipToCheck = ip.Trim();
						if (ipToCheck.IsNotNullOrEmpty()) 
						{
							var analyzeEngineParameters = new Dictionary<string, object>
							{
								["ip_address"] = ipToCheck
							};
							var analyzeEngineState = AnalyzeEngine.AnalyzeEngine.Analyze(null, analyzeEngineParameters, null);

							// A two-factor result rejects the request just like a hard stop or
							// redirect; any other state moves on to the next address.
							if (analyzeEngineState is HardStopState || analyzeEngineState is RedirectState || analyzeEngineState is TwoFactorState)
							{
								WriteSomeNiceAuditLogs(userNameToken.UserName, "AnalyzeEngineBlocking", userNameToken.Password.IsNotNullOrEmpty(), false, 604, true);
								throw CreateAccessDeniedFault();
							}
						}
					}
				}

				// Runs for every username token, whether or not IP analysis is enabled; on failure
				// it also sets 401 on the response when a web context exists.
				RequestBlockingEngine reqEngine = new RequestBlockingEngine();
				if (!reqEngine.IsRequestValid())
				{
					WriteSomeNiceAuditLogs(userNameToken.UserName, "RequestBlockingEngine", userNameToken.Password.IsNotNullOrEmpty(), reqEngine.IsRequestValid(), 602, true);
					if (WebOperationContext.Current != null) WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
					throw CreateAccessDeniedFault();
				}

				if (IsLicenseExpired())
				{
					// An expired license gets one refresh. The request fails with 401 if the
					// refresh writes nothing or the key is still expired afterwards.
					if (!RetrieveLicenseUpdate() || IsLicenseExpired())
					{
						Debug.Show($"[WSTrustSecurityTokenService].[BeginIssue]: License check failed.");
						throw new WebFaultException(HttpStatusCode.Unauthorized);
					}
				}

				Logging.LogExtendedMsg(40601, System.Diagnostics.TraceEventType.Information, 1, username, $"[WSTrustSecurityTokenService].[BeginIssue] Validating username: {userNameToken.UserName}. Password {userNameToken.Password.IsNotNullOrEmpty()}.", "[WSTrustSecurityTokenService].[BeginIssue]", null);
				Debug.Show($"[WSTrustSecurityTokenService].[BeginIssue]: Username to validate: {username}");

				bool passwordValidated = false;
				// Optional password throttling
				if (Tools.ReadBooleanAppSettings("PWThrottleEnabled", false))
				{
					MFA.WebControls.ContextUser contextUser = new MFA.WebControls.ContextUser(username, true, false);
					// When the throttle refuses the attempt, the password is never checked.
					// passwordValidated stays false, and the request is rejected below as a failed
					// validation.
					if (ThrottleManager.AllowAttempt(contextUser))
					{
						passwordValidated = Membership.ValidateUser(username, userNameToken.Password);
						if (passwordValidated)
						{
							ThrottleManager.ClearAttempts(contextUser);
						}
						else
						{
							ThrottleManager.AddFailedAttempt(contextUser);
						}
					}
				}
				else
				{
					passwordValidated = Membership.ValidateUser(username, userNameToken.Password);
				}

				if (passwordValidated)
				{
					WriteSomeNiceAuditLogs(userNameToken.UserName, "Credential validation passed", userNameToken.Password.IsNotNullOrEmpty(), passwordValidated, 601, false);
				}
				else
				{
					WriteSomeNiceAuditLogs(userNameToken.UserName, "WS-Trust token validation failed.", userNameToken.Password.IsNotNullOrEmpty(), passwordValidated, 603, true);
					if (WebOperationContext.Current != null) WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
					throw CreateAccessDeniedFault();
				}
			}
			else if (principal != null && principal.Identities.Any(i => i.AuthenticationType == "NameToken"))
			{
				// An identity built from a username token requires the password to be validated above
				WriteSomeNiceAuditLogs(principal.Identity.Name, "WS-Trust token validation failed.", null, false, 603, true);
				if (WebOperationContext.Current != null) WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
				throw CreateAccessDeniedFault();
			}

			// Reached by username tokens that passed validation and by principals without a
			// NameToken identity; the first identity names the audit entry.
			var claimsIdentity = principal.Identities.ElementAt(0);
			WriteSomeNiceAuditLogs(claimsIdentity.Name, "ClaimsIdentity set", null, null, 601);

			return base.BeginIssue(principal, request, callback, state);
		}

		public override RequestSecurityTokenResponse EndIssue(IAsyncResult result)
		{
			// The success transaction is written only after the base issue completes without
			// throwing.
			var response = base.EndIssue(result);
			TransactionManager.LogAuthTransaction(ApplianceEnvironment.ApplianceInfo, Principal.Identity.Name, true, "WS-Trust success.", "");
			return response;
		}

		protected override Scope GetScope(ClaimsPrincipal principal, RequestSecurityToken request)
		{
			return GetScopeWorker(request);
		}

		protected override IAsyncResult BeginGetScope(ClaimsPrincipal principal, RequestSecurityToken request, AsyncCallback callback, object state)
		{
			// Completes synchronously because the scope is computed inline.
			return new CompletedTypedAsyncResult<Scope>(GetScopeWorker(request), callback, state);
		}

		protected override Scope EndGetScope(IAsyncResult result)
		{
			return CompletedTypedAsyncResult<Scope>.End(result);
		}

		private Scope GetScopeWorker(RequestSecurityToken request)
		{
			// AppliesTo is read outside the try, so a request without it fails here instead of
			// being logged and swallowed below.
			var scope = new Scope(request.AppliesTo.Uri.AbsoluteUri, SecurityTokenServiceConfiguration.SigningCredentials);
			try
			{
				Debug.Show("[WSTrustSecurityTokenService].[GetScopeWorker]: Method Begin");
				Debug.Show($"[WSTrustSecurityTokenService].[GetScopeWorker]: Request Issuer = {request.Issuer}");

				if (SASetting.EncryptSamlPayload)
				{
					// The server signing certificate also serves as the encryption certificate.
					scope.EncryptingCredentials = new X509EncryptingCredentials(SASetting.ServerSigningCertificate);
					scope.TokenEncryptionRequired = true;
					scope.SymmetricKeyEncryptionRequired = true;
				}
				else
				{
					scope.TokenEncryptionRequired = false;
					scope.SymmetricKeyEncryptionRequired = false;
				}
			}
			catch (Exception e)
			{
				// Errors while setting up encryption are only logged. The scope is still returned
				// with its signing credentials and whatever flags were set before the failure.
				Debug.Show($"[WSTrustSecureityTokenService].[GetScopeWorker]: Ended with Error:{e}");
			}
			return scope;
		}

		protected override string GetIssuerName()
		{
			Debug.Show($"[WSTrustSecurityTokenService].[GetIssuerName] Attempting issuer lookup for {Principal.Identity.Name}");
			// Principal here is the base class's current principal; its name's UPN suffix selects
			// the issuer, with the configured SAML issuer as fallback.
			var issuer = SASetting.GetIssuerFromUpnSuffix(Principal.Identity.Name);
			if (issuer.IsNullOrEmpty())
			{
				issuer = SASetting.SAMLTokenIssuer;
			}
			Debug.Show($"[WSTrustSecurityTokenService].[GetIssuerName] Using issuer - {issuer}");
			return issuer;
		}

		protected override ClaimsIdentity GetOutputClaimsIdentity(ClaimsPrincipal principal, RequestSecurityToken request, Scope scope)
		{
			return GetOutputClaimsIdentityWorker(principal);
		}

		protected override IAsyncResult BeginGetOutputClaimsIdentity(ClaimsPrincipal principal, RequestSecurityToken request, Scope scope,
			AsyncCallback callback, object state)
		{
			return new CompletedTypedAsyncResult<ClaimsIdentity>(GetOutputClaimsIdentityWorker(principal), callback, state);
		}

		protected override ClaimsIdentity EndGetOutputClaimsIdentity(IAsyncResult result)
		{
			return CompletedTypedAsyncResult<ClaimsIdentity>.End(result);
		}

		private ClaimsIdentity GetOutputClaimsIdentityWorker(ClaimsPrincipal principal)
		{
			// Output claims are built solely from the principal's name; the request and scope are
			// not consulted.
			Debug.Show("[WSTrustSecurityTokenService].[GetOutputClaimsIdentityWorker]: Method Begin");
			Debug.Show($"[WSTrustSecurityTokenService].[GetOutputClaimsIdentityWorker]: principal.Identity.Name = {principal.Identity.Name}");

			//Creating claims in token for identity
			return SASetting.GetClaimsIdentity(principal.Identity.Name);
		}

		protected override SecurityTokenDescriptor CreateSecurityTokenDescriptor(RequestSecurityToken request, Scope scope)
		{
			var tokenDescriptor = base.CreateSecurityTokenDescriptor(request, scope);

			// Only an asymmetric key is wrapped: a fresh 256-bit AES-CBC key encrypts the token,
			// and the certificate key encrypts that key. Credentials the base already set are
			// kept.
			if (tokenDescriptor.EncryptingCredentials == null && scope.EncryptingCredentials != null && scope.EncryptingCredentials.SecurityKey is AsymmetricSecurityKey)
			{
				tokenDescriptor.EncryptingCredentials = new EncryptedKeyEncryptingCredentials(scope.EncryptingCredentials, 256, "http://www.w3.org/2001/04/xmlenc#aes256-cbc");
			}
			return tokenDescriptor;
		}

		protected override EncryptingCredentials GetRequestorProofEncryptingCredentials(RequestSecurityToken request)
		{
			// Credentials that are not X.509 become null through the cast and are returned as
			// null.
			var encryptingCredentials = base.GetRequestorProofEncryptingCredentials(request) as X509EncryptingCredentials;

			if (encryptingCredentials != null)
			{
				if (encryptingCredentials.Certificate.PublicKey.Key.KeySize < 1024)
				{
					var szMsg = $"RSA Key size {encryptingCredentials.Certificate.PublicKey.Key.KeySize} is less than expected key size {1024} for supporting a valid encryption key to request the token";
				}
			}

			return encryptingCredentials;
		}

		/// <summary>
		/// Builds a sender fault with the WS-Security FailedAuthentication subcode and a reason in
		/// the current culture.
		/// </summary>
		private static Exception CreateAccessDeniedFault()
		{
			// Create a FaultCode
			FaultCode subCode = FaultCode.CreateSenderFaultCode("FailedAuthentication", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

			// Create a Fault Reason
			FaultReasonText faultReasonText = new FaultReasonText("Access is Denied.", CultureInfo.CurrentCulture);

			// Creatae the FaultException object which is derived from CommunicationException
			return new FaultException(new FaultReason(faultReasonText), subCode);
		}

		/// <summary>
		/// Example: "user@domain" becomes "user" unless WSTrustValidateWithSamAccountName is false
		/// (default true); only the part before the first '@' is kept.
		/// </summary>
		private string GetUserIdDirtyFix(string tokenUsername)
		{
			// Dirty fix to remove any FQDN. This could be done in the future with a property in the UserName token or we use SAML to send back a oid   
			if (Tools.ReadBooleanAppSettings("WSTrustValidateWithSamAccountName", true) && tokenUsername.Contains("@"))
			{
				var strippedUserName = tokenUsername.Split('@');
				return strippedUserName[0];
			}
			else
			{
				return tokenUsername;
			}
		}

		/// <summary>
		/// The event id is 40000 plus logNumber, so 601 logs as 40601, the same id BeginIssue uses
		/// directly. Null flags are omitted, and logTransaction also records a failed auth
		/// transaction.
		/// </summary>
		private void WriteSomeNiceAuditLogs(string userName, string msg, bool? hasPassword, bool? validated, int logNumber, bool logTransaction = false)
		{
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			parameters.Add("ws-trust-username", userName);

			if (hasPassword != null) parameters.Add("ws-trust-password", hasPassword.Value.ToString());
			if (validated != null) parameters.Add("ws-trust-token-validated", validated.Value);

			// Proxy and client headers are only added inside a web operation context.
			if (WebOperationContext.Current != null)
			{
				IncomingWebRequestContext requestProperty = WebOperationContext.Current.IncomingRequest;
				WebHeaderCollection requestHeaders = requestProperty.Headers;

				if (requestHeaders[X_MS_KEY] != null) parameters.Add(X_MS_KEY, requestHeaders[X_MS_KEY]);
				if (System.Web.HttpContext.Current?.Request.ServerVariables[REMOTE_ADDR] != null) parameters.Add(REMOTE_ADDR, System.Web.HttpContext.Current.Request.ServerVariables[REMOTE_ADDR]);
				if (requestHeaders["X-MS-Client-User-Agent"] != null) parameters.Add("X-MS-Client-User-Agent", requestHeaders["X-MS-Client-User-Agent"]);
				if (requestHeaders["X-MS-Client-Application"] != null) parameters.Add("X-MS-Client-Application", requestHeaders["X-MS-Client-Application"]);
			}

			Logging.LogExtendedMsg(40000 + logNumber, System.Diagnostics.TraceEventType.Information, 1, userName, msg, "[WSTrustSecurityTokenService].[BeginIssue]", parameters);

			if (logTransaction)
			{
				TransactionManager.LogAuthTransaction(ApplianceEnvironment.ApplianceInfo, userName, false, msg, "");
			}
		}

		private bool RetrieveLicenseUpdate()
		{
			bool licenseFileUpdated = false;
			try
			{
				// The license file must already exist; it is overwritten, not created.
				if (File.Exists(LicenseFilePath))
				{
					string licenseKey = TransactionManager.GetLicenseToggle();
					if (!string.IsNullOrWhiteSpace(licenseKey))
					{
						using (StreamWriter sw = new StreamWriter(LicenseFilePath, false))
						{
							// The new content joins the lowercased, dash-free company GUID and two
							// UTC timestamps 29 and 30 days ahead into one comma-separated string
							// before encrypting it.
							sw.Write(Encryption.EncryptString3($"{MFC.NorsaNo.License.CompanyClass.GetResource("CompanyGUID").ToLower().Trim().Replace("-", "").ToLower()},{DateTime.UtcNow.AddDays(29):o},{DateTime.UtcNow.AddDays(30):o}"));
							licenseFileUpdated = true;
						}
						// The in-memory key is replaced by the retrieved toggle, and
						// IsLicenseExpired reads that key, not the file.
						ApplianceEnvironment.LicenseKey = licenseKey;
					}
					
				}
			}
			catch (Exception ex)
			{
				// Any I/O or encryption error counts as no update.
				Logging.LogMsg($"[LicenseCheckAttribute].[RetrieveLicenseUpdate] Exception: {ex}");
			}
			return licenseFileUpdated;
		}

		private bool IsLicenseExpired()
		{
			// Defaults to expired, so a missing key, an undecryptable one, fewer than three
			// fields, a GUID mismatch or an unparsable date all report expired.
			var isExpired = true;

			var encStr = ApplianceEnvironment.LicenseKey;

			try
			{
				if (!string.IsNullOrEmpty(encStr))
				{
					string[] li = Encryption.DecryptString3(encStr).Split(new[] { ',' });
					if (li.Length >= 3)
					{

						if (li[0] == MFC.NorsaNo.License.CompanyClass.GetResource("CompanyGUID").Replace("-", "").ToLower())
						{

							// The third field is the expiry date compared against the current UTC
							// time; the second field is not read.
							DateTime expDate = DateTime.Parse(li[2]);
							isExpired = (DateTime.UtcNow > expDate);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logging.LogMsg($"[LicenseCheckAttribute].[IsLicenseExpired] Exception: {ex}");
			}

			return isExpired;
		}

		private string GetIpFromRequestHeader()
		{
			string ip = string.Empty;
			try
			{
				// Without an HTTP context this access throws, and the catch below returns an empty
				// string.
				if (System.Web.HttpContext.Current.Request.Headers[X_MS_KEY] != null)
				{
					ip = System.Web.HttpContext.Current.Request.Headers[X_MS_KEY].Trim();
					Debug.Show($"[IPAgent].[ValidateIp]: Found header key, {X_MS_KEY}. With value {ip}");
				}
				// The client address is analysed too, so a forwarded address does not hide it.
				if (System.Web.HttpContext.Current.Request.ServerVariables[REMOTE_ADDR] != null)
				{
					ip += "," + System.Web.HttpContext.Current.Request.ServerVariables[REMOTE_ADDR].Trim();
					Debug.Show($"[IPAgent].[ValidateIp]: Found server key {REMOTE_ADDR}. With value {ip}");
				}
			}
			catch (Exception)
			{
				Debug.Show("Failed to retrieve IP address from HTTP request.");
				ip = string.Empty;
			}

			return ip;
		}

		/// <summary>
		/// File rewritten by RetrieveLicenseUpdate.
		/// </summary>
		private static string LicenseFilePath = @"D:\NorsaNo\key.file";
	}
}
