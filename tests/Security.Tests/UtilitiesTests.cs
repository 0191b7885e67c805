/*
 * Tests of the shared security utilities. Each test runs inside a test site that supplies the HTTP
 * context, session and settings. The first test checks the string encryptions: a round trip, a
 * fresh result on each call, and a CryptographicException on altered data, data from the other
 * scheme, or plain text. It also checks the per-user data format, which is bound to the user id.
 * The other tests check reading a field from the post-authentication cookie, refusing licence
 * keys, and looking up texts in the language file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using MFA.Utilities;
using MFA.WebControls;
using Net.NorsaNo.Transaction;
using NorsaNo.Environment;
using Xunit;

namespace Security.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void String_encryptions_round_trip_and_refuse_changed_or_foreign_data()
        {
            Site.Default.Run(() =>
            {
                var secret = Encryption.EncryptString3("company,2026-01-01,2026-02-01");
                Assert.Equal("company,2026-01-01,2026-02-01", Encryption.DecryptString3(secret));
                // Encrypting the same text twice must give different results, so two ciphertexts
                // can never be compared to learn whether their texts are equal.
                Assert.NotEqual(secret, Encryption.EncryptString3("company,2026-01-01,2026-02-01"));
                var changed = Convert.FromBase64String(secret);
                // Flipping one bit of byte 20 of the decoded data must make decryption throw
                // rather than return altered text.
                changed[20] ^= 1;
                Assert.Throws<CryptographicException>(() => Encryption.DecryptString3(Convert.ToBase64String(changed)));
                // Data from EncryptString3 is refused by DecryptString2, so each scheme has to be
                // read with its own counterpart.
                Assert.Throws<CryptographicException>(() => Encryption.DecryptString2(secret));
                Assert.Throws<CryptographicException>(() => Encryption.DecryptString2("not encrypted"));

                var data = Encryption.FormatSAData("alice", "fp-1,alice", Encryption.DataVer.v2let);
                Assert.StartsWith("v2let:", data);
                // The user id is matched regardless of case, so data formatted for one id parses
                // with the upper-case form of that id.
                Assert.Equal("fp-1,alice", Encryption.ParseSAData("ALICE", data));
                Assert.Throws<CryptographicException>(() => Encryption.ParseSAData("bob", data));
                // Data formatted with an empty user id parses for any user.
                Assert.Equal("shared", Encryption.ParseSAData("bob", Encryption.FormatSAData("", "shared", Encryption.DataVer.v2let)));
            });
        }

        [Fact]
        public void The_post_authentication_token_gives_its_fields_only_with_the_shared_secret()
        {
            Site.Default.Run(() =>
            {
                // The ticket version (7) acts as the shared secret. GetTokenData returns field 1
                // of the comma-separated user data, the user id, only for the right cookie name
                // and version, and otherwise returns the empty string.
                var ticket = new FormsAuthenticationTicket(7, "alice", DateTime.Now, DateTime.Now.AddMinutes(5), false, "NorsaNo1,alice");
                HttpContext.Current.Request.Cookies.Add(new HttpCookie("sa_postauth", FormsAuthentication.Encrypt(ticket)));
                Assert.Equal("alice", Encryption.GetTokenData("sa_postauth", "7", 1));
                Assert.Equal("", Encryption.GetTokenData("sa_postauth", "8", 1));
                Assert.Equal("", Encryption.GetTokenData("other", "7", 1));
            });
        }

        [Fact]
        public void Without_a_licence_key_the_licence_is_refused()
        {
            Site.Default.Run(() =>
            {
                // A test site has no licence key, so the status is NO_LICENSE, and the next line
                // shows that value differs from the enum's default.
                Assert.Equal(LicenseStatus.NO_LICENSE, ApplianceEnvironment.LicenseStatus);
                Assert.NotEqual(default(LicenseStatus), ApplianceEnvironment.LicenseStatus);
                // Neither the licence toggle nor a key encrypted for another company is accepted,
                // and the failed attempts leave the status at NO_LICENSE.
                Assert.False(LicenseHandler.SetLicenseKey(TransactionManager.GetLicenseToggle()));
                Assert.False(LicenseHandler.SetLicenseKey(Encryption.EncryptString3("another-company,2026-01-01,2099-01-01")));
                DateTime expiration, warning;
                Assert.False(LicenseHandler.CheckLicenseKeyStatus(out expiration, out warning));
                Assert.Equal(LicenseStatus.NO_LICENSE, ApplianceEnvironment.LicenseStatus);
            });
        }

        [Fact]
        public void Texts_come_from_the_language_file_of_the_users_language_else_the_default()
        {
            var site = Site.Start();
            // Only a German file exists. The de-CH session language is served from it, fr-FR has
            // no file and gets the given default, and an unknown key also gets the default.
            File.WriteAllText(Path.Combine(site.Root, "App_Data", "Language", "de.txt"), "contextuser_changepwd3=Das bisherige Passwort stimmt nicht.\n");
            site.Run(() =>
            {
                HttpContext.Current.Session["UserLanguage"] = "de-CH";
                Assert.Equal("Das bisherige Passwort stimmt nicht.", new ContextUser("frank").ChangePassword("wrong", "Next-Passw0rd"));
                Assert.Equal("Fallback", MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText("de-CH", "unknown_key", "Fallback"));
                Assert.Equal("Default", MFA.NorsaNo.Resource.ClientLanguage.LocalLanguage.GetText("fr-FR", "contextuser_lockusersubject", "Default"));
            });
        }
    }
}
