/*
 * Tests ContextUser by running it inside Site.Run, where each Run stands for one request that
 * handles one user. The read-only checks on the shipped users share Site.Default or a settings
 * variant. The tests that lock, save or change passwords take a new copy from Site.Start. A later
 * Run on the same site then sees only what an earlier Run saved through ContextUser.
 */
using System;
using System.Linq;
using MFA.WebControls;
using NorsaNo.Foundation;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Users of the shipped users file, loaded and saved through ContextUser against the
    /// directory; each request handles one user, as the sign-in does.
    /// </summary>
    public class ContextUserTests
    {
        /// <summary>
        /// The user id reaches the lambda through the AppDomain data slot "user", which Run fills
        /// from its second argument, as Oidc.SignedIn also reads it. The int returned is GetUser's
        /// status code: 1 for a usable account and a negative value for each refusal.
        /// </summary>
        private static int Status(Site site, string userId)
        {
            return site.Run(() => new ContextUser().GetUser((string)AppDomain.CurrentDomain.GetData("user"), true, false), userId);
        }

        [Fact]
        public void Users_load_with_the_status_the_directory_and_settings_give()
        {
            var site = Site.Default;
            // For example, alice is in a configured group, enabled, unlocked and unexpired, so she
            // gets 1.
            Assert.Equal(1, Status(site, "alice"));
            Assert.Equal(-4, Status(site, "bob"));      // disabled
            Assert.Equal(-5, Status(site, "carol"));    // locked
            Assert.Equal(-6, Status(site, "dave"));     // password expired
            Assert.Equal(-2, Status(site, "erin"));     // not in the configured groups
            // A user id the directory does not know gives -1.
            Assert.Equal(-1, Status(site, "nobody"));
            // Constructed with false, ContextUser still reports dave as registered for MFA even
            // though his password has expired.
            Assert.True(site.Run(() => new ContextUser("dave", false).MFARegistered));
            site.Run(() =>
            {
                var alice = new ContextUser("alice");
                Assert.Equal("Alice", alice.FirstName);
                Assert.Equal("+15550100101", alice.Phone1);
                Assert.True(alice.MFARegistered);
                Assert.True(alice.ValidateUser("Alice-Passw0rd"));
                Assert.False(alice.ValidateUser("wrong"));
                // The groups are given as one comma-separated string: "Admins,staff" matches
                // alice, while "MFA," with its empty trailing entry does not.
                Assert.True(alice.IsUserInGroup("alice", "Admins,staff"));
                Assert.False(alice.IsUserInGroup("alice", "MFA,"));
            });
        }

        [Fact]
        public void A_user_loaded_with_the_analyze_engine_gets_its_verdict()
        {
            var site = Site.WithSettings("AnalyzeEngineEnabled", "true", "AnalyzeEngineHardStopIPs", "127.0.0.1");
            Assert.Equal("Hardstopping", site.Run(() =>
            {
                var user = new ContextUser();
                user.GetUser("alice", true, true);
                return user.FinalState.State.ToString();
            }));
        }

        [Fact]
        public void Second_factor_attempts_are_kept_and_count_within_their_window()
        {
            // The attempts are kept in the profile field AuxID8, and three attempts reach the
            // limit.
            var site = Site.WithSettings("MultiFactorThrottleField", "AuxID8", "MultiFactorThrottleCount", "3");
            site.Run(() =>
            {
                var alice = new ContextUser("alice");
                for (var i = 0; i < 3; i++)
                    alice.AddMultiFactorAttempt("OATH");   // at once: two fall in the same second
            });
            // A new request reloads alice, so the limit holds only if the three attempts added
            // above were saved.
            site.Run(() =>
            {
                var alice = new ContextUser("alice");
                Assert.True(alice.MultiFactorLimitReached());
                // A full record of yesterday's attempts makes room for today's.
                alice.MultiFactorAttempts = Enumerable.Range(0, 99).ToDictionary(i => DateTime.UtcNow.AddDays(-1).AddMinutes(i), i => "OATH");
                for (var i = 0; i < 3; i++)
                    alice.AddMultiFactorAttempt("OATH");
                // Only the three new attempts fall inside the window, and they reach the limit, so
                // they were kept alongside the 99 old entries.
                Assert.True(alice.MultiFactorLimitReached());
            });
        }

        [Fact]
        public void Saved_profile_properties_are_read_back()
        {
            var site = Site.Start();
            site.Run(() =>
            {
                var frank = new ContextUser("frank");
                frank.Phone2 = "+15550100999";
                frank.AuxID3 = "badge-42";
                // The second Run reads frank again, so these values must have reached the store.
                frank.SetProfilePropertiesFull();
            });
            site.Run(() =>
            {
                var frank = new ContextUser("frank");
                Assert.Equal("+15550100999", frank.Phone2);
                Assert.Equal("badge-42", frank.AuxID3);
                // FirstName is unchanged, so saving the edited fields did not clear the others.
                Assert.Equal("Frank", frank.FirstName);
            });
        }

        [Fact]
        public void Locking_and_unlocking_change_the_account()
        {
            var site = Site.Start();
            // A locked frank gets -5, the same status as the shipped locked user carol.
            site.Run(() => Assert.True(new ContextUser("frank").LockUser()));
            Assert.Equal(-5, Status(site, "frank"));
            site.Run(() => Assert.True(new ContextUser("frank").UnlockUser()));
            Assert.Equal(1, Status(site, "frank"));
        }

        [Fact]
        public void Passwords_are_reset_and_changed_with_their_checks()
        {
            var site = Site.Start();
            site.Run(() =>
            {
                var frank = new ContextUser("frank");
                // Both calls return "" on success or the message text on failure.
                Assert.Equal("", frank.ResetPassword("Reset-Passw0rd"));
                // After the reset, the old password no longer validates.
                Assert.Equal("Unable to validate your original password.", frank.ChangePassword("Frank-Passw0rd", "Next-Passw0rd"));
                Assert.Equal("Your new password does not meet the password requirements.", frank.ChangePassword("Reset-Passw0rd", "short"));
                Assert.Equal("", frank.ChangePassword("Reset-Passw0rd", "Next-Passw0rd"));
            });
            site.Run(() =>
            {
                var frank = new ContextUser("frank");
                // Only the last successful change holds in a new request.
                Assert.False(frank.ValidateUser("Reset-Passw0rd"));
                Assert.True(frank.ValidateUser("Next-Passw0rd"));
            });
        }

        [Fact]
        public void An_expired_password_is_changed_and_the_account_is_usable_again()
        {
            var site = Site.Start();
            // dave starts out expired at -6, and a successful change brings him back to 1.
            Assert.Equal(-6, Status(site, "dave"));
            site.Run(() => Assert.Equal("", new ContextUser("dave").ChangePassword("Dave-Passw0rd", "Dave-New-Passw0rd")));
            Assert.Equal(1, Status(site, "dave"));
        }
    }
}
