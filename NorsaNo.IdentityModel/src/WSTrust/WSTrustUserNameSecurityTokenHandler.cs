using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Claims;
using MFA.Utilities;


namespace NorsaNo.IdentityModel.WSTrust
{
    class WSTrustUserNameSecurityTokenHandler : UserNameSecurityTokenHandler
    {
        public override bool CanValidateToken {
            get 
            { 
            	return true; 
            }
        }
		
		public override ReadOnlyCollection<ClaimsIdentity> ValidateToken(SecurityToken token)
        {
            Debug.Show("[WSTrustUserNameSecurityTokenHandler].[ValidateToken]: Username Token Handler");
			
			if (token == null)
			{
				throw new ArgumentNullException("token");
			}

			UserNameSecurityToken unToken = token as UserNameSecurityToken;
			if (unToken == null)
			{
				throw new SecurityTokenException("Invalid token type. Not a UserNameSecurityToken type.");
			}

			Debug.Show($"[WSTrustUserNameSecurityTokenHandler].[ValidateToken]: Username received from security token: {unToken.UserName}. Password length {unToken.Password.Length}.");

			var username = GetUserIdDirtyFix(unToken.UserName);

			//  Establish the response UserNameClaim for this token
			Claim claim = new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", username);
			//  Construct the token for this claim
            ClaimsIdentity identity = new ClaimsIdentity(new Claim[] { claim }, "NameToken");
			//  Create the identity collection
			return new ReadOnlyCollection<ClaimsIdentity>(new List<ClaimsIdentity>() { identity });
        }

        private string GetUserIdDirtyFix(string tokenUsername)
        {
        	// Dirty fix to remove any FQDN. This could be done in the future with a property in the UserName token or we use SAML to send back a oid   
        	if (Tools.ReadBooleanAppSettings("WSTrustValidateWithSamAccountName", true) && tokenUsername.Contains("@"))
        	{
        		var strippedUserName = tokenUsername.Split('@');
        		return strippedUserName[0];
        	}
        	else return tokenUsername;
        }
    }
}
