/*
 * Tests small environment helpers. It checks that the four environment classes read the signed-in
 * user from the post-authentication cookie, that JZip compresses and restores text, and that each
 * profile property enum value maps to its index and app-setting value and back.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Security;
using MFA.Utilities;
using NorsaNo.IdentityModel;
using NorsaNo.IdentityModel.Environment;
using Xunit;

namespace Security.Tests
{
    public class EnvironmentTests
    {
        [Fact]
        public void The_signed_in_user_comes_from_the_post_authentication_cookie()
        {
            Site.Default.Run(() =>
            {
                // With no cookie yet, three of the classes answer "EMPTY" and SAEnvironment
                // answers "".
                Assert.Equal("EMPTY", WebEnvironment.LoginUserIDFromPostAuthCookie);
                Assert.Equal("EMPTY", WSFedEnvironment.LoginUserIDFromPostAuthCookie);
                Assert.Equal("EMPTY", OAuth2Environment.LoginUserIDFromPostAuthCookie);
                Assert.Equal("", SAEnvironment.GetUserNameFromToken());

                // The ticket has the same shape as Oidc.SignedIn's. Its version is the
                // SetSharedSecret setting read as Int16, and its user data is "NorsaNo1," followed
                // by the user id.
                var ticket = new FormsAuthenticationTicket(Convert.ToInt16(ConfigurationManager.AppSettings["SetSharedSecret"]), "alice",
                    DateTime.Now, DateTime.Now.AddMinutes(5), false, "NorsaNo1,alice");
                HttpContext.Current.Request.Cookies.Add(new HttpCookie(ConfigurationManager.AppSettings["PostAuthCookieName"], FormsAuthentication.Encrypt(ticket)));
                Assert.Equal("alice", WebEnvironment.LoginUserIDFromPostAuthCookie);
                Assert.Equal("alice", WSFedEnvironment.LoginUserIDFromPostAuthCookie);
                Assert.Equal("alice", OAuth2Environment.LoginUserIDFromPostAuthCookie);
                Assert.Equal("alice", SAEnvironment.GetUserNameFromToken());
            });
        }

        [Fact]
        public void Zipped_text_unzips_to_itself_and_anything_else_to_empty()
        {
            // The "ë" checks that the round trip keeps non-ASCII characters.
            var text = "{\"consents\":[\"openid\",\"profile\"],\"name\":\"Zoë\"}";
            Assert.Equal(text, JZip.UnZip(JZip.Zip(text)));
            // Bytes that are not zipped data unzip to "" instead of throwing, and null zips to "".
            Assert.Equal("", JZip.UnZip(Convert.ToBase64String(new byte[] { 1, 2, 3 })));
            Assert.Equal("", JZip.Zip(null));
        }

        [Fact]
        public void Profile_properties_map_to_the_directorys_field_indexes_and_back()
        {
            // Runs over every value of eProfileProperty, so a newly added value must keep all
            // three mappings.
            foreach (var property in Enum.GetValues(typeof(eProfileProperty)).Cast<eProfileProperty>())
            {
                Assert.Equal(property.ToString(), property.ToPropertyIndex());
                Assert.Equal(property, property.ToAppSettingValue().ToEnumProfileProperty());
                Assert.Equal(property.ToPropertyIndex(), Tools.GetProfilePropertyFromIndex(property.ToAppSettingValue()));
            }
            // "0" maps to no property and throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => "0".ToEnumProfileProperty());
        }
    }
}
