/*
 * Pairs a configured client with a list of scope elements; it is a plain property holder with no
 * logic of its own.
 */
using System.Collections.Generic;
using NorsaNo.IdentityModel.OpenIDConnect.Configuration;

namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    public class RevocationListItem
    {
        public ClientElement ClientElement { get; set; }
        public List<ScopeElement> ScopeElements { get; set; }
    }
}
