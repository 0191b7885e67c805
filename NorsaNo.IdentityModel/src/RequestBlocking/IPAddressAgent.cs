/*
 * Decides whether a request may proceed by comparing its client IP addresses with a
 * semicolon-separated list of IPv4 patterns from configuration. ValidateIp receives the
 * forwarded-client header and the REMOTE_ADDR server variable from its caller, picks one, and
 * passes it to IsRemoteIpAMatch, which splits it on commas and compares every address with every
 * pattern using whole-octet prefix tests. The "Allow" or "Deny" rule turns the match into
 * AllowAccess, which the caller reads afterward; any exception leaves it false.
 */
using MFA.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace NorsaNo.IdentityModel.RequestBlocking
{
    public class IPAddressAgent
    {
        /// <summary>
        /// Used here only in log text; the header value itself arrives as a ValidateIp argument.
        /// </summary>
        private const string X_MS_KEY = "X-MS-Forwarded-Client-IP";
        private const string REMOTE_ADDR = "REMOTE_ADDR";

        private const string WILD_CARD = "*";

        private string accessRule;
        private List<string> ipAddresses;

        public bool AllowAccess { get; set; }

        public IPAddressAgent(string rule, string value)
        {
            accessRule = rule;
            // A null value throws on Trim; a blank one gives an empty list that no address
            // matches.
            ipAddresses = string.IsNullOrEmpty(value.Trim()) ? new List<string>() : value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList<string>();
        }

        private bool IsRemoteIpAMatch(string remoteIps)
        {
            try
            {
                Debug.Show("[IPAgent].[IsRemoteIpAMatch]: Method Begin");

                bool isMatch = false;

                // Loop through the IP addresses in the X-MS-Forwarded-Client-IP header.
                string[] clientIps = remoteIps.Split(new char[] { ',' });

                foreach (string remoteIp in clientIps)
                {
                    // Only a truly empty piece, as in "a,,b", is skipped; a space-only piece trims
                    // to empty, its parts[0] read throws, and the catch makes the whole call
                    // return false.
                    if (string.IsNullOrEmpty(remoteIp))
                    {
                        continue;
                    }

                    // The break statements below leave only the pattern loop, so this check is
                    // what stops the outer loop after a match.
                    if (isMatch)
                    {
                        break;
                    }

                    string ip = remoteIp.Trim();

                    // Take apart the IP values.
                    string[] parts = ip.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                    // An IPv6 or other address without four octets matches only a wild card rule.
                    string octet1 = parts[0];     // 127
                    // Missing octets become empty, so "10.1" yields ipClass3 "10.1." which cannot
                    // equal a three-octet pattern prefix.
                    string octet2 = parts.Length > 1 ? parts[1] : string.Empty;     // 127
                    string octet3 = parts.Length > 2 ? parts[2] : string.Empty;     // 127

                    string ipClass1 = octet1;                                   // 127
                    string ipClass2 = String.Format("{0}.{1}", octet1, octet2);    // 127.127
                    string ipClass3 = String.Format("{0}.{1}.{2}", octet1, octet2, octet3);  // 127.127.127

                    // Loop through all possible values in our IP address list to ensure a match
                    // can be made.
                    foreach (string ipAddress in ipAddresses)
                    {
                        Debug.Show(String.Format("[IPAgent].[IsRemoteIpAMatch]: Validating remote IP {0} against {1}", ip, ipAddress));

                        // Check for wild card
                        if (ipAddress.Equals(WILD_CARD))
                        {
                            Debug.Show("[IPAgent].[IsRemoteIpAMatch]: Wild card detected.");

                            isMatch = true;
                            break;
                        }

                        // For simplicity sake, let's just assume that our values are IPv4

                        // Take apart the rule values.
                        // Possible values are:
                        // 
                        // 127.127.127.127
                        // 127.127.127.*
                        // 127.127.*.127
                        // 127.*.127.127

                        string[] ruleParts = ipAddress.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);

                        // A pattern with fewer than four dot-separated parts, other than the bare
                        // "*" handled above, throws here and the catch returns false for the whole
                        // call.
                        string rOctet1 = ruleParts[0];     // 127
                        string rOctet2 = ruleParts[1];     // 127
                        string rOctet3 = ruleParts[2];     // 127
                        string rOctet4 = ruleParts[3];     // 127

                        string rClass1 = rOctet1;                                   // 127
                        string rClass2 = String.Format("{0}.{1}", rOctet1, rOctet2);    // 127.127
                        string rClass3 = String.Format("{0}.{1}.{2}", rOctet1, rOctet2, rOctet3);  // 127.127.127

                        // Now we compare all of them for a match.
                        if (rOctet1.Equals(WILD_CARD))
                        {
                            isMatch = true;
                            break;
                        }
                        else
                        if (rOctet2.Equals(WILD_CARD))
                        {
                            if (ipClass1.Equals(rClass1))
                            {
                                isMatch = true;
                                break;
                            }
                        }
                        else
                        if (rOctet3.Equals(WILD_CARD))
                        {
                            if (ipClass2.Equals(rClass2))
                            {
                                isMatch = true;
                                break;
                            }
                        }
                        else
                        if (rOctet4.Equals(WILD_CARD))
                        {
                            if (ipClass3.Equals(rClass3))
                            {
                                isMatch = true;
                                break;
                            }
                        }
                        else
                        {
                            if (ip.Equals(ipAddress))
                            {
                                isMatch = true;
                                break;
                            }
                        }
                    }
                }

                Debug.Show(String.Format("[IPAgent].[IsRemoteIpAMatch]: Found a match? {0}", isMatch));

                return isMatch;
            }
            catch (Exception ex)
            {
                Debug.Show(String.Format("[IPAgent].[IsRemoteIpAMatch]: Exception: {0}", ex));

                return false;
            }
        }

        /// <summary>
        /// The forwarded value wins when it is non-empty; otherwise REMOTE_ADDR is used whenever it
        /// is non-null, even if empty; with neither, "*.*.*.*" is used, which matches only "*" or a
        /// pattern whose first octet is "*".
        /// </summary>
        public void ValidateIp(string forwardedIps, string remoteIps)
        {
            try
            {
                Debug.Show("[IPAgent].[ValidateIp]: Method Begin");

                string ipBeingUsed;

                // An empty header counts as a missing one.
                bool isForwardedIp = !string.IsNullOrEmpty(forwardedIps);
                bool isRemoteIp = remoteIps != null;

                if (isForwardedIp)
                {
                    ipBeingUsed = forwardedIps;

                    Debug.Show(String.Format("[IPAgent].[ValidateIp]: Found header key, {0}. With value {1}",
                        X_MS_KEY, ipBeingUsed));
                }
                else
                {
                    if (isRemoteIp)
                    {
                        ipBeingUsed = remoteIps;

                        Debug.Show(String.Format("[IPAgent].[ValidateIp]: Found server key {0}. With value {1}",
                            REMOTE_ADDR, ipBeingUsed));
                    }
                    else
                    {
                        Debug.Show("[IPAgent].[ValidateIp]: Request keys not found. Defaulting value to '*.*.*.*'.");
                        ipBeingUsed = "*.*.*.*";
                    }
                }

                // Simply return true if the IP being used is empty
                if ((isForwardedIp || isRemoteIp) && ipBeingUsed.Length == 0)
                {
                    Debug.Show("[IPAgent].[ValidateIp]: Address value is 0 length. Defaulting to true.");

                    this.AllowAccess = true;
                    return;
                }

                bool isMatch = IsRemoteIpAMatch(ipBeingUsed);

                switch (this.accessRule)
                {
                    case "Deny":
                        // A forwarded address does not hide a denied client address.
                        this.AllowAccess = !isMatch && !(isForwardedIp && isRemoteIp && IsRemoteIpAMatch(remoteIps));
                        break;

                    // Allow consults only the chosen value, so with a forwarded header present
                    // REMOTE_ADDR is not checked.
                    case "Allow":
                        this.AllowAccess = isMatch;
                        break;
                }

                Debug.Show(String.Format("[IPAgent].[ValidateIp]: Allow access set to {0}. Based on {1} rule.", this.AllowAccess, this.accessRule));
            }
            catch (Exception ex)
            {
                Debug.Show(String.Format("[IPAgent].[ValidateIp]: Exception: {0}", ex));

                this.AllowAccess = false;
            }
        }
    }
}
