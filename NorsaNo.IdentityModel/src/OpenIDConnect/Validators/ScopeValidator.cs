/*
 * Checks the scopes of a request. ParseScopes splits the raw string. ValidateScopesWithRealm
 * checks each scope against the realm's configured scopes and records whether identity, resource
 * and offline_access scopes were seen. CrossCheckScopesWithResponseType then tests those flags
 * against the response type. The flags and ValidatedScopes live on the instance, so the
 * cross-check only gives a meaningful result after ValidateScopesWithRealm has run on the same
 * object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Validators
{
    public class ScopeValidator
    {
        public bool OidcScopeDetected { get; private set; }
        public bool ResourceScopeDetected { get; set; }
        public bool OfflineAccessScopeDetected { get; set; }
        public List<ScopeElement> ValidatedScopes { get; private set; }

        public static List<string> ParseScopes(string scopes, char delimiter)
        {
            // Returns null rather than an empty list, both here and when no scope remains after
            // the split, so callers must check for null.
            if (string.IsNullOrWhiteSpace(scopes))
            {
                Debug.Show("[ScopeValidator].[ParseScopes]: scope is empty");
                return null;
            }

            scopes = scopes.Trim();

            // Duplicates are removed case-sensitively and the result is sorted with the default
            // comparer. For example, "profile openid openid" split on ' ' gives [openid, profile].
            List<string> scopesFound = scopes.Split(new[] { delimiter }, StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
            if(scopesFound.Count <= 0) return null;
            scopesFound.Sort();
            return scopesFound;
        }

        public bool RestrictedScopesFound(ClientElement client, List<string> scopes)
        {
            if (client.ScopeRestrictions == null || client.ScopeRestrictions.Count == 0)
            {
                Debug.Show("[ScopeValidator].[RestrictedScopesFound]: Client does not have scope restrictions.");
                return false;
            }

            // Matching ignores case, so a restriction key "OpenID" matches a requested "openid".
            if(scopes.Any(scope => client.ScopeRestrictions.AllKeys.Contains(scope, StringComparer.InvariantCultureIgnoreCase)))
            {
                Debug.Show("[ScopeValidator].[RestrictedScopesFound]: Client scope restriciton found.");
                return true;
            }

            return false;
        }

        public bool ValidateScopesWithRealm(List<string> requestScopes, ScopeElementCollection realmScopes)
        {
            ValidatedScopes = new List<ScopeElement>();
            foreach (var scope in requestScopes)
            {
                // The flags are set before the realm check and are never cleared. A failed or
                // repeated call therefore leaves them set by every scope processed up to that
                // point.
                if (Constants.StandardScopeList.Contains(scope))
                {
                    OidcScopeDetected = true;
                }
                else
                {
                    ResourceScopeDetected = true;
                }

                if (realmScopes[scope] == null)
                {
                    Debug.Show(string.Format("[ScopeValidator].[ValidateScopesWithRealm]: Scope '{0}' is not defined in realm configuration.", scope));
                    return false;
                }

                ValidatedScopes.Add(realmScopes[scope]);
            }

            if (requestScopes.Contains(Constants.StandardScopes.OfflineAccess))
            {
                OfflineAccessScopeDetected = true;
            }

            return true;
        }
        public bool CrossCheckScopesWithResponseType(string responseType)
        {
            // An unknown response type makes the indexer throw KeyNotFoundException. Code maps to
            // None, which falls through the switch and always passes.
            ScopeRequirement requirement = Constants.ResponseTypeScopeRequirement[responseType];
            switch (requirement)
            {
                case ScopeRequirement.Identity:
                    if (!OidcScopeDetected) return false;
                    break;
                case ScopeRequirement.IdentityOnly:
                    if (!OidcScopeDetected || ResourceScopeDetected) return false;
                    break;
                case ScopeRequirement.ResourceOnly:
                    if (OidcScopeDetected || !ResourceScopeDetected) return false;
                    break;
            }

            return true;
        }
    }
}
