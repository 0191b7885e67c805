/*
 * Tests NorsaNo.Foundation pieces inside Site.Run: access histories kept in the profile, the
 * transformation engine, the sign-in throttle, and the user and state machine held in the session.
 * The last test copies the session into a SessionStateItemCollection and binary-serializes it
 * after each state change, as an out-of-process store would. Any state type that cannot be
 * serialized therefore fails it.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using System.Xml.Linq;
using MFA.WebControls;
using MFA.WebControls.FoundationClasses;
using NorsaNo.Foundation;
using Xunit;

namespace Security.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// Each call records one access-history entry for alice, so each Run of it counts as one
        /// sign-in.
        /// </summary>
        private static void SignIn()
        {
            new ContextUser("alice").SetProfileAccessHistories();
        }

        private static object[] StoredHistories()
        {
            // Profile reads the current user's profile, so the user is set to alice first. The raw
            // stored array is returned without decoding.
            HttpContext.Current.User = new GenericPrincipal(new GenericIdentity("alice"), new string[0]);
            return (object[])HttpContext.Current.Profile.GetPropertyValue("AccessHistory");
        }

        [Fact]
        public void Access_histories_are_kept_oldest_first_and_trimmed_to_the_maximum()
        {
            // Five sign-ins against a maximum of 3 must leave only three entries.
            var site = Site.WithSettings("AccessHistoryMaxCount", "3");
            for (var i = 0; i < 5; i++)
                site.Run(SignIn, "alice");
            site.Run(() =>
            {
                var stored = StoredHistories();
                Assert.Equal(3, stored.Length);
                Assert.All(stored, entry => Assert.IsType<string>(entry));   // JSON, as the provider's attribute says
                var histories = AccessHistoryManager.GetAccessHistories("alice");
                // Sorting the timestamps must not change their order, which means the entries are
                // already oldest first.
                Assert.Equal(histories.OrderBy(h => h.Timestamp).Select(h => h.Timestamp), histories.Select(h => h.Timestamp));
                // The newest entry carries the harness's client address.
                Assert.Equal("127.0.0.1", histories.Last().IP);
            });
        }

        [Fact]
        public void Access_histories_are_binary_unless_the_provider_asks_for_JSON()
        {
            // Setting AccessHistoryEncrypt to "1" on the first profile provider switches the
            // stored entries to byte arrays.
            var site = Site.Start(config => config.Descendants("profile").Descendants("add").First().SetAttributeValue("AccessHistoryEncrypt", "1"));
            site.Run(SignIn, "alice");
            site.Run(SignIn, "alice");
            site.Run(() =>
            {
                Assert.All(StoredHistories(), entry => Assert.IsType<byte[]>(entry));
                // The manager still decodes the binary entries, one per sign-in.
                Assert.Equal(2, AccessHistoryManager.GetAccessHistories("alice").Count);
            });
        }

        [Fact]
        public void The_transformation_engine_changes_the_user_when_it_is_on()
        {
            var site = Site.WithSettings("UseTransformationEngine", "true");
            // With the engine on, alice comes back with AuxID2 filled; on Site.Default the same
            // call leaves it "".
            Assert.Equal("Alice Archer", site.Run(() => ((ContextUser)TransformationEngine.GetUser("alice")).AuxID2));
            Assert.True(site.Run(() => TransformationEngine.GetUser() == null));   // no user in the session yet
            Assert.Equal("", Site.Default.Run(() => ((ContextUser)TransformationEngine.GetUser("alice")).AuxID2));
        }

        [Fact]
        public void The_throttle_refuses_after_the_allowed_failures_until_cleared()
        {
            // With ThrottleCount at 2, attempts are allowed after one failure, refused after two,
            // and allowed again once cleared.
            Site.WithSettings("ThrottleEnabled", "true", "ThrottleCount", "2").Run(() =>
            {
                var alice = new ContextUser("alice");
                Assert.True(ThrottleManager.AllowAttempt(alice));
                ThrottleManager.AddFailedAttempt(alice);
                Assert.True(ThrottleManager.AllowAttempt(alice));
                ThrottleManager.AddFailedAttempt(alice);
                Assert.False(ThrottleManager.AllowAttempt(alice));
                ThrottleManager.ClearAttempts(alice);
                Assert.True(ThrottleManager.AllowAttempt(alice));
            });
            // Site.Default has the throttle off, so even ten failures leave attempts allowed.
            Site.Default.Run(() =>
            {
                var alice = new ContextUser("alice");
                for (var i = 0; i < 10; i++)
                    ThrottleManager.AddFailedAttempt(alice);
                Assert.True(ThrottleManager.AllowAttempt(alice));
            });
        }

        [Fact]
        public void The_session_keeps_one_user_and_one_state_machine()
        {
            var site = Site.Default;
            // Passing the same session id to both Runs makes them two requests of one session.
            var session = Guid.NewGuid().ToString("N");
            site.Run(() =>
            {
                // A new session's machine starts at Init_Logon.
                Assert.IsType<Init_Logon>(CurrentContext.Machine.Current);
                CurrentContext.Machine.Next(new Success());
                return CurrentContext.GetCurrentUser("alice").UserID;
            }, sessionId: session);
            site.Run(() =>
            {
                Assert.IsType<Success>(CurrentContext.Machine.Current);
                // The lookup ignores case, and "ALICE" returns the very object the session already
                // holds.
                Assert.Same(CurrentContext.CurrentUser, CurrentContext.GetCurrentUser("ALICE"));
                Assert.Equal("alice", CurrentContext.CurrentUser.UserID);
                return 0;
            }, sessionId: session);
        }

        /// <summary>
        /// What an out-of-process session store does with the session at the end of a request.
        /// </summary>
        private static void StoreSession()
        {
            // Serialize throws if any session item cannot be serialized. The stream is thrown
            // away, because only that throw matters.
            var items = new SessionStateItemCollection();
            foreach (string key in HttpContext.Current.Session.Keys)
                items[key] = HttpContext.Current.Session[key];
            items.Serialize(new BinaryWriter(new MemoryStream()));
        }

        [Fact]
        public void The_sign_in_states_can_be_kept_in_a_session_stored_out_of_process()
        {
            Site.Default.Run(() =>
            {
                CurrentContext.GetCurrentUser("alice");
                StoreSession();
                // Each state becomes the current state in turn, and the session is stored after
                // each step.
                foreach (var state in new State[] { new Kiosk_Check_Password(), new Browser_RegistrationMethod_AcceptDeny_LoginRequest(), new Register_UBC_Browser() })
                {
                    CurrentContext.Machine.Next(state);
                    StoreSession();
                }
                return 0;
            });
        }
    }
}
