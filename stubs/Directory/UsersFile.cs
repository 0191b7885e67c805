// Stand-in for the appliance's user directory (an AD/LDAP store in the product), which cannot be
// had here: the users are kept in a plain XML file (web/App_Data/users.xml by default). Each
// <user> holds the account (hashed password, flags, dates) and its profile properties:
//   <user name="alice" passwordHash="..." disabled="false" locked="false" passwordExpired="false"
//         passwordNeverExpires="false" accountExpires="" lastPasswordChanged="2026-12-01T00:00:00Z"
//         email="alice@example.test">
//     <property name="GroupList" value="MFAUsers" />
//   </user>
// A user written with newPassword="..." instead of passwordHash gets the hash of that password
// the first time the file is read, and the clear text is removed.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Hosting;
using System.Xml.Linq;

namespace DirectoryStub
{
    internal class UsersFile
    {
        private static readonly object _lock = new object();
        private readonly string _path;

        public UsersFile(string path)
        {
            _path = Path.IsPathRooted(path) ? path : Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, path);
        }

        /// <summary>
        /// Reads the user (null when unknown), lets the change act on it and saves the file when
        /// the change returns true.
        /// </summary>
        public T Use<T>(string userName, Func<XElement, T> read, Func<XElement, bool> change = null)
        {
            lock (_lock)
            {
                var document = XDocument.Load(_path);
                var hashed = false;
                foreach (var newUser in document.Root.Elements("user").Where(u => u.Attribute("newPassword") != null).ToList())
                {
                    newUser.SetAttributeValue("passwordHash", Hash((string)newUser.Attribute("newPassword")));
                    newUser.SetAttributeValue("newPassword", null);
                    hashed = true;
                }
                var user = document.Root.Elements("user").FirstOrDefault(u => string.Equals((string)u.Attribute("name"), userName, StringComparison.OrdinalIgnoreCase));
                var result = read(user);
                if ((user != null && change != null && change(user)) || hashed)
                    document.Save(_path);
                return result;
            }
        }

        /// <summary>
        /// A salted PBKDF2 hash: "salt:hash", both in base64.
        /// </summary>
        public static string Hash(string password)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(salt);
            return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Derive(password, salt));
        }

        public static bool Verify(string password, string stored)
        {
            if (string.IsNullOrEmpty(stored) || password == null || !stored.Contains(":"))
                return false;
            var parts = stored.Split(':');
            var expected = Convert.FromBase64String(parts[1]);
            var actual = Derive(password, Convert.FromBase64String(parts[0]));
            var difference = expected.Length ^ actual.Length;
            for (var i = 0; i < Math.Min(expected.Length, actual.Length); i++)
                difference |= expected[i] ^ actual[i];
            return difference == 0;
        }

        private static byte[] Derive(string password, byte[] salt)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, 10000))
                return pbkdf2.GetBytes(32);
        }

        public static string Property(XElement user, string name)
        {
            var property = user.Elements("property").FirstOrDefault(p => (string)p.Attribute("name") == name);
            return property == null ? null : (string)property.Attribute("value");
        }

        public static void SetProperty(XElement user, string name, string value, bool binary)
        {
            var property = user.Elements("property").FirstOrDefault(p => (string)p.Attribute("name") == name);
            if (property == null)
                user.Add(property = new XElement("property", new XAttribute("name", name)));
            property.SetAttributeValue("value", value);
            property.SetAttributeValue("binary", binary ? "true" : null);
        }
    }
}
