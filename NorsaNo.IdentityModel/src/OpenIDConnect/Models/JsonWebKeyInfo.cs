/*
 * Holds one JSON Web Key under its standard member names: key type, use, RSA exponent and modulus,
 * key id, thumbprint and certificate chain.
 */
namespace NorsaNo.IdentityModel.OpenIDConnect.Models
{
    public class JsonWebKeyInfo
    {
        public string kty { get; set; }
        public string use { get; set; }
        public string e { get; set; }
        public string n { get; set; }
        public string kid { get; set; }
        public string x5t { get; set; }
        public string[] x5c { get; set; }
    }
}
