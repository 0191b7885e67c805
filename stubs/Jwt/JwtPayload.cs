// Stand-in for JwtPayload of the System.IdentityModel.Tokens.Jwt 4.x package (not served by the
// package registry; later versions are another API): the claims of a JSON web token as the JSON
// object that is signed. Only the members the identity provider calls.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.IdentityModel.Tokens
{
    public class JwtPayload : Dictionary<string, object>
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// iss, aud, exp and nbf (seconds since 1970), then the claims: a claim type that comes
        /// more than once becomes an array, integer claims become numbers.
        /// </summary>
        public JwtPayload(string issuer, string audience, IEnumerable<Claim> claims, DateTime? notBefore, DateTime? expires)
        {
            if (issuer != null)
                this["iss"] = issuer;
            if (audience != null)
                this["aud"] = audience;
            if (expires.HasValue)
                this["exp"] = (long)(expires.Value.ToUniversalTime() - Epoch).TotalSeconds;
            if (notBefore.HasValue)
                this["nbf"] = (long)(notBefore.Value.ToUniversalTime() - Epoch).TotalSeconds;
            foreach (var claim in claims)
            {
                object value = claim.ValueType == ClaimValueTypes.Integer ? (object)long.Parse(claim.Value, CultureInfo.InvariantCulture) : claim.Value;
                object earlier;
                if (TryGetValue(claim.Type, out earlier))
                {
                    var values = earlier as List<object> ?? new List<object> { earlier };
                    values.Add(value);
                    value = values;
                }
                this[claim.Type] = value;
            }
        }

        internal JwtPayload(string json)
            : base(JsonConvert.DeserializeObject<Dictionary<string, object>>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }))
        {
        }

        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.None);
        }

        /// <summary>
        /// One claim per value; arrays give one claim per element.
        /// </summary>
        internal IEnumerable<Claim> Claims
        {
            get
            {
                return from pair in this
                       from value in (pair.Value as JArray ?? (IEnumerable<object>)new[] { pair.Value })
                       select new Claim(pair.Key, Text(value));
            }
        }

        private static string Text(object value)
        {
            var token = value as JToken;
            if (token is JValue)
                return Convert.ToString(((JValue)token).Value, CultureInfo.InvariantCulture);
            return token != null ? token.ToString(Formatting.None) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal DateTime? Time(string name)
        {
            object value;
            return TryGetValue(name, out value) ? Epoch.AddSeconds(Convert.ToDouble(value, CultureInfo.InvariantCulture)) : (DateTime?)null;
        }
    }
}
