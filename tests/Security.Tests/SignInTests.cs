/*
 * Drives whole sign-ins through the hosted sign-in page with a Browser that keeps cookies. After
 * each post, the tests read the state machine's current state from the page's state paragraph.
 * Second-factor codes are read back from what the site writes under App_Data (the OTP outbox log
 * and mail files) or through a second Browser that acts as the push device. Most tests take a
 * fresh site copy from Site.Start or Site.WithSettings, because sign-ins register browsers,
 * fingerprints and devices in that copy's user store; the wrong-entry test shares Site.Default.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Security;
using System.Xml.Linq;
using MFA.WebControls;
using Newtonsoft.Json.Linq;
using OtpNet;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Sign-ins through the sign-in page NorsaNo.aspx, which drives the session's state machine,
    /// with the shipped users and the workflow settings of web.config.
    /// </summary>
    public class SignInTests
    {
        private const string Page = "http://localhost/NorsaNo.aspx";

        private static string State(Response response)
        {
            // Returns an empty string when the page has no state paragraph, because a failed
            // match's group value is empty.
            return Regex.Match(response.Body, "<p id=\"state\">([^<]*)</p>").Groups[1].Value;
        }

        private static Response Post(Browser browser, params string[] fields)
        {
            var form = new NameValueCollection();
            // Fields alternate between name and value, so an odd count throws at fields[i + 1],
            // and a repeated name keeps its last value.
            for (var i = 0; i < fields.Length; i += 2)
                form[fields[i]] = fields[i + 1];
            return browser.Post(Page, form);
        }

        private static string Code(string text)
        {
            // The last six-digit number wins because the outbox log keeps growing across sign-ins
            // on the same site. The \b anchors keep the digits inside +15550100101 from matching.
            // Last throws when the text has no such number.
            return Regex.Matches(text, @"\b\d{6}\b").Cast<Match>().Last().Value;
        }

        private static string Outbox(Site site)
        {
            // The outbox holds one line per send, with the channel and the target separated by a
            // tab, as the sms and voice asserts expect.
            return File.ReadAllText(Path.Combine(site.Root, "App_Data", "otp-outbox.log"));
        }

        /// <summary>
        /// alice's sign-in up to the choice of her second factor.
        /// </summary>
        private static Browser AtSelection(Site site)
        {
            var browser = new Browser(site);
            browser.Get(Page);
            // Posting only alice's user name must reach the method selection; every test built on
            // this helper continues from that state.
            Assert.Equal("Browser_RegistrationMethod_Selection", State(Post(browser, "user", "alice")));
            return browser;
        }

        private static void FinishWithPassword(Browser browser)
        {
            var done = Post(browser, "password", "Alice-Passw0rd");
            Assert.Equal("Success", State(done));
            Assert.Contains("Signed in as alice", done.Body);
        }

        [Fact]
        public void User_id_sms_code_and_password_sign_in()
        {
            var site = Site.Start();
            var browser = AtSelection(site);
            // fONE_OTP with a phone number sends an SMS code, which writes an "sms", tab, number
            // line to the outbox.
            Assert.Equal("Browser_RegistrationMethod_OTP", State(Post(browser, "method", "fONE_OTP", "target", "+15550100101")));
            Assert.Contains("sms\t+15550100101", Outbox(site));
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", Code(Outbox(site)))));
            FinishWithPassword(browser);
            // A completed sign-in leaves both the post-authentication cookie and the auth cookie
            // in the browser.
            Assert.True(browser.Cookies.ContainsKey("sa_postauth"));
            Assert.True(browser.Cookies.ContainsKey("sa_auth"));
        }

        [Fact]
        public void A_WS_Federation_request_goes_on_after_the_sign_in()
        {
            // In this mode user and password go in one post, and no second factor is asked before
            // Success.
            var site = Site.WithSettings("GUIMode", "KIOSK_MODE", "KioskMode", "true");
            var browser = new Browser(site);
            const string request = Page + "?wa=wsignin1.0&wtrealm=urn%3Aapp";
            browser.Get(request);
            // The post goes to the URL carrying the wsignin1.0 query. The 302 sends the browser
            // back to that same query, so the federation request resumes once the sign-in
            // succeeds.
            var done = browser.Post(request, new NameValueCollection { { "user", "alice" }, { "password", "Alice-Passw0rd" } });
            Assert.Equal(302, done.Status);
            Assert.EndsWith("/NorsaNo.aspx?wa=wsignin1.0&wtrealm=urn%3Aapp", done.Header("Location"));
            Assert.True(browser.Cookies.ContainsKey("sa_postauth"));
        }

        /// <summary>
        /// alice's sign-in with her security questions as the second factor.
        /// </summary>
        public static void SignInWithQuestions(Site site)
        {
            var browser = AtSelection(site);
            var questions = Post(browser, "method", "KBA");
            Assert.Equal("Browser_RegistrationMethod_KBA", State(questions));
            // The three questions come in one attribute-less <p> separated by "; ", so the
            // id-bearing state paragraph never matches. Each question gets its answer and any
            // other question gets Blue. The answers are joined with ';' in the order the questions
            // were asked.
            var answers = Regex.Match(questions.Body, @"<p>([^<]*); ([^<]*); ([^<]*)</p>").Groups.Cast<Group>().Skip(1)
                .Select(q => q.Value == "First pet?" ? "Rex" : q.Value == "Home town?" ? "Springfield" : "Blue");
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", string.Join(";", answers))));
            FinishWithPassword(browser);
        }

        [Fact]
        public void Voice_email_oath_questions_and_pin_are_second_factors()
        {
            // All five sign-ins share one site, so the outbox and the mail folder keep growing
            // from one sign-in to the next.
            var site = Site.Start();
            var browser = AtSelection(site);
            Post(browser, "method", "VOICE", "target", "+15550100101");
            Assert.Contains("voice\t+15550100101", Outbox(site));
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", Code(Outbox(site)))));
            FinishWithPassword(browser);

            browser = AtSelection(site);
            Post(browser, "method", "eMAIL_OTP", "target", "alice@example.test");
            // Single holds only because this is the one email sign-in made on this site.
            var mail = Directory.GetFiles(Path.Combine(site.Root, "App_Data", "mail"), "*.eml").Select(File.ReadAllText).Single();
            Assert.Contains("alice@example.test", mail);
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", Code(mail))));
            FinishWithPassword(browser);

            browser = AtSelection(site);
            Post(browser, "method", "OATH");
            // The code is computed from alice's shared secret for the current time step, as an
            // authenticator app would compute it.
            var totp = new Totp(Base32Encoding.ToBytes("JBSWY3DPEHPK3PXPJBSWY3DPEHPK3PXP")).ComputeTotp();
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", totp)));
            FinishWithPassword(browser);

            // The question sign-in is a public helper and runs here on the same site.
            SignInWithQuestions(site);

            browser = AtSelection(site);
            Assert.Equal("Browser_RegistrationMethod_PIN", State(Post(browser, "method", "PIN")));
            // The shipped user store gives alice the PIN 2468.
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", "2468")));
            FinishWithPassword(browser);
        }

        [Fact]
        public void Push_codes_and_accept_deny_requests_go_through_the_device()
        {
            var site = Site.Start();
            var browser = AtSelection(site);
            Post(browser, "method", "PUSH_NOTIFICATION");
            // A second Browser stands for the push device; it reads alice's pending notifications
            // from PushDevice.axd.
            var device = new Browser(site);
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", Code(device.Get("http://localhost/PushDevice.axd?user=alice").Body))));
            FinishWithPassword(browser);

            browser = AtSelection(site);
            Assert.Equal("Browser_RegistrationMethod_AcceptDeny_LoginRequest", State(Post(browser, "method", "PUSH_NOTIFICATION_ACCEPTDENY")));
            // The device lists its requests as a JSON array, and the last entry is the request
            // just made.
            var request = (string)JArray.Parse(device.Get("http://localhost/PushDevice.axd?user=alice").Body).Last["RequestId"];
            Assert.Equal(200, device.Get("http://localhost/PushDevice.axd?request=" + request + "&reply=accept").Status);
            // The empty code post only asks the page for the outcome after the device has
            // answered.
            Assert.Equal("Kiosk_Check_Password", State(Post(browser, "code", "")));
            FinishWithPassword(browser);

            browser = AtSelection(site);
            Post(browser, "method", "PUSH_NOTIFICATION_ACCEPTDENY");
            request = (string)JArray.Parse(device.Get("http://localhost/PushDevice.axd?user=alice").Body).Last["RequestId"];
            device.Get("http://localhost/PushDevice.axd?request=" + request + "&reply=deny");
            // A deny fails the sign-in with its own Failed_ state instead of going on to the
            // password.
            Assert.Equal("Failed_Browser_RegistrationMethod_AcceptDeny_LoginRequest", State(Post(browser, "code", "")));
        }

        [Fact]
        public void Wrong_entries_count_to_their_limit_and_account_states_stop_the_sign_in()
        {
            // Runs on the shared default site. The attempt counts start again in each new Browser,
            // as the later PIN and password asserts show.
            var site = Site.Default;
            var browser = new Browser(site);
            browser.Get(Page);
            Assert.Equal("Incorrect_User", State(Post(browser, "user", "nobody")));
            Assert.Equal("Incorrect_User", State(Post(browser, "user", "nobody")));
            // The limit falls on the third wrong entry, and the same count of three holds for the
            // PIN and the password below.
            Assert.Equal("SecurityViolation_ExceededMaxUserAttempts", State(Post(browser, "user", "nobody")));
            Assert.Equal("Init_Logon", State(Post(browser, "restart", "")));

            // bob and carol are the shipped disabled and locked accounts; the restart between them
            // clears the state left by bob.
            Assert.Equal("Incorrect_Disabled_Account", State(Post(browser, "user", "bob")));
            Post(browser, "restart", "");
            Assert.Equal("Incorrect_Locked_Account", State(Post(browser, "user", "carol")));

            browser = AtSelection(site);
            Post(browser, "method", "PIN");
            Assert.Equal("Incorrect_Browser_RegistrationMethod_PIN", State(Post(browser, "code", "0000")));
            Assert.Equal("Incorrect_Browser_RegistrationMethod_PIN", State(Post(browser, "code", "0000")));
            Assert.Equal("SecurityViolation_ExceededMaxPINAttempts", State(Post(browser, "code", "0000")));

            browser = AtSelection(site);
            Post(browser, "method", "PIN");
            Post(browser, "code", "2468");
            Assert.Equal("Incorrect_Kiosk_Check_Password", State(Post(browser, "password", "wrong")));
            Assert.Equal("Incorrect_Kiosk_Check_Password", State(Post(browser, "password", "wrong")));
            Assert.Equal("SecurityViolation_ExceededMaxPasswordAttempts", State(Post(browser, "password", "wrong")));
        }

        [Fact]
        public void An_expired_password_is_changed_on_the_way()
        {
            var site = Site.WithSettings("GUIMode", "KIOSK_MODE");
            var browser = new Browser(site);
            browser.Get(Page);
            Assert.Equal("UserPasswordExpire", State(Post(browser, "user", "dave", "password", "Dave-Passw0rd")));
            // Every post repeats the user and the old password, and newPassword is added only for
            // the change. "short" is refused before the longer password is accepted.
            Assert.Equal("Incorrect_ChangePassword", State(Post(browser, "user", "dave", "password", "Dave-Passw0rd", "newPassword", "short")));
            Assert.Equal("Browser_RegistrationMethod_Selection", State(Post(browser, "user", "dave", "password", "Dave-Passw0rd", "newPassword", "Dave-New-Passw0rd")));
            // The check runs in the site's domain against the user store the change has just
            // updated.
            Assert.True(site.Run(() => new ContextUser("dave").ValidateUser("Dave-New-Passw0rd")));
        }

        [Fact]
        public void Kiosk_and_standard_modes_route_as_the_states_say()
        {
            // With both kiosk settings, user and password go in one post and lead straight to
            // Success, with no second factor.
            var browser = new Browser(Site.WithSettings("GUIMode", "KIOSK_MODE", "KioskMode", "true"));
            browser.Get(Page);
            Assert.Equal("Incorrect_UserPassword", State(Post(browser, "user", "alice", "password", "wrong")));
            Assert.Equal("Success", State(Post(browser, "user", "alice", "password", "Alice-Passw0rd")));

            // KioskMode alone keeps the two-step form of user first, then password. A combined
            // post in this mode ends in Failure.
            browser = new Browser(Site.WithSettings("KioskMode", "true"));
            browser.Get(Page);
            Assert.Equal("Standard_Check_Password", State(Post(browser, "user", "alice")));
            Assert.Equal("Success", State(Post(browser, "password", "Alice-Passw0rd")));
            Post(browser, "restart", "");
            Assert.Equal("Failure", State(Post(browser, "user", "alice", "password", "Alice-Passw0rd")));
        }

        private static short MobileCount(Site site)
        {
            return site.Run(() => new ContextUser("alice").MobileCount);
        }

        private static int FingerprintCount(Site site)
        {
            return site.Run(() => new ContextUser("alice").Fingerprints.Count);
        }

        /// <summary>
        /// Every second factor in the registration tests is the SMS code; nextState is where the
        /// sign-in must go after it.
        /// </summary>
        private static void SecondFactor(Site site, Browser browser, string nextState)
        {
            Post(browser, "method", "fONE_OTP", "target", "+15550100101");
            Assert.Equal(nextState, State(Post(browser, "code", Code(Outbox(site)))));
        }

        [Fact]
        public void A_new_browser_is_registered_after_its_second_factor_and_recognised_by_its_cookie_and_its_fingerprint()
        {
            // With UBC_Files the browser is registered after its second factor. The password step
            // becomes Cookie_Check_Password, the sa_token.NorsaNo1 cookie is set and alice's
            // mobile count becomes 1.
            var site = Site.WithSettings("FunctionalTokens", "UBC_Files");
            var browser = AtSelection(site);
            SecondFactor(site, browser, "Cookie_Check_Password");
            FinishWithPassword(browser);
            Assert.True(browser.Cookies.ContainsKey("sa_token.NorsaNo1"));
            Assert.Equal(1, MobileCount(site));
            Post(browser, "restart", "");
            // The token cookie lets the same browser skip the second factor after a restart.
            Assert.Equal("Cookie_Check_Password", State(Post(browser, "user", "alice")));
            FinishWithPassword(browser);

            // In kiosk mode the registered browser goes straight to Success after user and
            // password.
            site = Site.WithSettings("GUIMode", "KIOSK_MODE", "FunctionalTokens", "UBC_Files");
            browser = new Browser(site);
            browser.Get(Page);
            Assert.Equal("Browser_RegistrationMethod_Selection", State(Post(browser, "user", "alice", "password", "Alice-Passw0rd")));
            SecondFactor(site, browser, "Success");
            Post(browser, "restart", "");
            Assert.Equal("Success", State(Post(browser, "user", "alice", "password", "Alice-Passw0rd")));

            site = Site.WithSettings("FunctionalTokens", "Finger_Print");
            // Each step is screen:expectation. The first two steps post identical properties, so
            // the second is recognised. The 800x600 step changes every property, so it is new and
            // needs a second factor.
            foreach (var step in new[] { "1920x1080:new", "1920x1080:known", "800x600:new" })
            {
                var screen = step.Split(':')[0];
                var other = screen == "800x600";
                // A fresh Browser carries no cookie, so only the posted fingerprint can recognise
                // it.
                browser = new Browser(site);
                browser.Get(Page);
                Assert.Equal("Browser_SecondFactorFingerPrint_Check", State(Post(browser, "user", "alice")));
                var state = State(Post(browser, "plugins", other ? "" : "pdf", "fonts", other ? "Serif" : "Arial", "screen", screen, "timezone", other ? "300" : "-60", "cookieEnabled", "true"));
                if (step.EndsWith(":known"))
                    Assert.Equal("FingerPrint_Check_Password", state);
                else
                    SecondFactor(site, browser, "FingerPrint_Check_Password");
                FinishWithPassword(browser);
            }
            // Two fingerprints are registered: the 1920x1080 one once, and the 800x600 one.
            Assert.Equal(2, FingerprintCount(site));
        }

        /// <summary>
        /// A site with these settings whose directory also has the user ali.
        /// </summary>
        private static Site WithAli(params string[] settings)
        {
            var site = Site.WithSettings(settings);
            // Only this site's copy of users.xml changes, so other sites keep the shipped users.
            var users = XDocument.Load(Path.Combine(site.Root, "App_Data", "users.xml"));
            users.Root.Add(XElement.Parse("<user name=\"ali\" newPassword=\"Ali-Passw0rd\"><property name=\"GroupList\" value=\"MFAUsers\" /></user>"));
            users.Save(Path.Combine(site.Root, "App_Data", "users.xml"));
            return site;
        }

        [Fact]
        public void A_browser_token_stands_only_for_the_users_it_was_issued_to_and_only_until_it_expires()
        {
            // RenewCert is on, and the token is read after the second sign-in made with the
            // cookie.
            var site = WithAli("FunctionalTokens", "UBC_Files", "RenewCert", "true");
            var browser = AtSelection(site);
            SecondFactor(site, browser, "Cookie_Check_Password");
            FinishWithPassword(browser);
            Post(browser, "restart", "");
            Post(browser, "user", "alice");
            FinishWithPassword(browser);
            var token = browser.Cookies["sa_token.NorsaNo1"];
            // The token goes in as the user argument because the body cannot capture it. Decrypted
            // in the site's domain, its user data names alice.
            Assert.Equal("alice", site.Run(() => FormsAuthentication.Decrypt((string)AppDomain.CurrentDomain.GetData("user")).UserData, token));
            Post(browser, "restart", "");
            // ali is not the user the token was issued to, so ali is sent to the method selection
            // instead of the cookie step.
            Assert.Equal("Browser_RegistrationMethod_Selection", State(Post(browser, "user", "ali")));

            site = WithAli("FunctionalTokens", "X509_Files", "ProductType", "MFA_Plus_Mobile");
            browser = new Browser(site);
            // alice's token from the first site is carried into a new copy. ali still gets the
            // certificate fallback check and, on result 1, the method selection.
            browser.Cookies["sa_token.NorsaNo1"] = token;
            browser.Get(Page);
            Assert.Equal("Browser_SecondFactorX509FallBack_Check", State(Post(browser, "user", "ali")));
            Assert.Equal("Browser_RegistrationMethod_Selection", State(Post(browser, "installed", "true", "result", "1")));

            // A zero-hour window lets the token lapse at once, so alice must choose a second
            // factor again after the restart.
            site = Site.WithSettings("FunctionalTokens", "UBC_Files", "CookieTokenWindowHours", "0");
            browser = AtSelection(site);
            SecondFactor(site, browser, "Cookie_Check_Password");
            FinishWithPassword(browser);
            Post(browser, "restart", "");
            Assert.Equal("Browser_RegistrationMethod_Selection", State(Post(browser, "user", "alice")));
        }

        [Fact]
        public void A_user_at_the_browser_limit_registers_no_other_browser()
        {
            // MobileCountAllowed 1 lets alice register one browser, so the first browser may
            // register and the second meets the limit.
            var site = Site.WithSettings("FunctionalTokens", "ZombieCookie", "GUIMode", "NotSpecified", "MobileCountAllowed", "1");
            foreach (var next in new[] { "Register_UBC_Browser", "SecurityViolation_X509" })
            {
                var browser = new Browser(site);
                browser.Get(Page);
                Assert.Equal("Browser_SecondFactorZombieCookie_Check", State(Post(browser, "user", "alice")));
                Assert.Equal(next, State(Post(browser, "installed", "true", "result", "2")));   // no credential in this browser
                Post(browser, "installed", "true", "result", "1");                               // the first one is registered
            }
        }

        [Fact]
        public void A_registered_ios_device_is_recognised()
        {
            var site = Site.WithSettings("GUIMode", "ManageKeysFiles", "FunctionalTokens", "iOSDeviceID");
            // Each step is device id:expected state. The first dev-1 sign-in registers the device,
            // the second dev-1 sign-in is recognised, and dev-2 is new.
            foreach (var step in new[] { "dev-1:Standard_Check_Password", "dev-1:X509_Check_Password", "dev-2:Standard_Check_Password" })
            {
                var browser = new Browser(site);
                browser.Get(Page);
                Assert.Equal(step.Split(':')[1], State(Post(browser, "user", "alice", "iOSDeviceID", step.Split(':')[0], "iOSFriendlyName", "Phone")));
                FinishWithPassword(browser);
            }
            // dev-2 ends up in alice's iOSDevices together with its friendly name.
            Assert.Contains("|dev-2|Phone~", site.Run(() => new ContextUser("alice").iOSDevices));
        }

        [Fact]
        public void Certificate_checks_route_on_the_posted_result()
        {
            var site = Site.WithSettings("FunctionalTokens", "X509_Files", "GUIMode", "Validate");
            var browser = new Browser(site);
            browser.Get(Page);
            Assert.Equal("Browser_SecondFactorX509FallBack_Check", State(Post(browser, "user", "alice")));
            // With GUIMode Validate the posted result decides the route: 0 ends in Success and 7
            // in SecurityViolation_X509.
            Assert.Equal("Success", State(Post(browser, "installed", "true", "result", "0")));

            Post(browser, "restart", "");
            Post(browser, "user", "alice");
            Assert.Equal("SecurityViolation_X509", State(Post(browser, "installed", "true", "result", "7")));
        }
    }
}
