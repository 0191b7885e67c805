/*
 * A Web Forms page that drives the session's sign-in state machine. On a GET from a browser that
 * already holds a post-authentication user, OnLoad passes OpenID Connect authorize and
 * WS-Federation requests straight on. On a POST it either restarts, or Dispatch turns the form
 * fields into the argument type of the current state. Afterwards it follows a Redirect state, or
 * on Success calls SignInUser, which sets the cookies and continues to the target. Render then
 * writes one form for the resulting state, and Dispatch reads that form's field names back on the
 * next post. SendOneTimePassword is attached to a state's event only during an OTP dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using MFA.Utilities;
using MFA.WebControls;
using MFA.WebControls.FoundationClasses;
using NorsaNo.Environment;
using NorsaNo.Foundation;
using NorsaNo.Foundation.Enumeration;
using NorsaNo.IdentityModel.Environment;
using NorsaNo.Foundation.Interface;

namespace NorsaNo.Web
{
    /// <summary>
    /// The sign-in page (NorsaNo.aspx): shows the current state of the session's sign-in state
    /// machine with one form, and hands what the user posts to the machine with the args type the
    /// state handles. On Success it signs the user in and continues to the realm's target.
    /// </summary>
    public class SignIn : Page
    {
        /// <summary>
        /// The session's machine, fetched in OnLoad and then used by Dispatch, SignInUser's caller
        /// and Render within the same request.
        /// </summary>
        private StateMachine _machine;
        /// <summary>
        /// The user id that SignInUser set in this request. While it is set, Render shows only the
        /// signed-in text and a restart button.
        /// </summary>
        private string _signedIn;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A per-session id, created once on the session's first request.
            if (Session["UniqueID"] == null)
                Session["UniqueID"] = Guid.NewGuid().ToString("N");
            // The iOS app sends its device id and name with the sign-in.
            if (Request["iOSDeviceID"] != null)
            {
                Session["iOSDeviceID"] = Request["iOSDeviceID"];
                Session["iOSFriendlyName"] = Request["iOSFriendlyName"];
            }

            // An authorize or WS-Federation request from a browser that is signed in already goes
            // straight on.
            var cookieUser = WebEnvironment.LoginUserIDFromPostAuthCookie;
            // Any cookie value other than "EMPTY" (compared ignoring case) counts as a signed-in
            // browser. Only GETs take this shortcut, so posts always reach the machine.
            if (Request.HttpMethod == "GET" && !cookieUser.Equals("EMPTY", StringComparison.OrdinalIgnoreCase))
            {
                if (IsAuthorizeRequest())
                {
                    Continue();
                    return;
                }
                // wa is the WS-Federation action parameter, so its presence marks a WS-Federation
                // request.
                if (Request.QueryString["wa"] != null)
                {
                    NorsaNo.IdentityModel.WSFederation.WSFedService.Start();
                    return;
                }
            }

            _machine = CurrentContext.Machine;
            if (Request.HttpMethod == "POST")
            {
                // A posted restart button takes precedence, and the other fields are then ignored.
                if (Request.Form["restart"] != null)
                    Restart();
                else
                    Dispatch();
            }

            // Redirect and Success are checked after a dispatch, so a state reached by this post
            // acts within the same request.
            var redirect = _machine.Current as Redirect;
            if (redirect != null)
            {
                // Redirecting with false avoids aborting the thread. CompleteRequest skips the
                // rest of the pipeline, and Render returns early because a redirect is pending.
                Response.Redirect(redirect.RedirectUrl, false);
                Context.ApplicationInstance.CompleteRequest();
            }
            else if (_machine.Current is Success)
            {
                SignInUser();
            }
        }

        /// <summary>
        /// A new sign-in: a new user and state machine, with the workflow settings applied.
        /// </summary>
        private void Restart()
        {
            // Kiosk mode and token type are applied later, when the first entry is posted from
            // Init_Logon.
            _machine.Reset();
            CurrentContext.CurrentUser = new ContextUser();
        }

        /// <summary>
        /// The kiosk mode (setting KioskMode) and the browser token type (setting FunctionalTokens)
        /// that the sign-in starts with.
        /// </summary>
        private void ApplyWorkflow()
        {
            _machine.IsKiosk = Tools.ReadBooleanAppSettings("KioskMode", false);
            MFAEnums.AllowedTokens tokens;
            // An unset or unparseable FunctionalTokens value, parsed ignoring case, falls back to
            // None.
            _machine.FunctionalTokens = Enum.TryParse(Tools.ReadAppSettings("FunctionalTokens", "None"), true, out tokens) ? tokens : MFAEnums.AllowedTokens.None;
        }

        private static int Max(string key)
        {
            // Each attempt limit is read from its own setting and defaults to 3 when the key is
            // missing.
            return Tools.ReadIntAppSettings(key, 3);
        }

        private string Field(string name)
        {
            // A missing form field reads as an empty string, so the args passed to the machine
            // never hold null values.
            return Request.Form[name] ?? "";
        }

        private void Dispatch()
        {
            // The first branch whose type matches wins, so a state matching several tests takes
            // the earlier one. Render tests the same types in the same order, so the posted fields
            // fit the args built here.
            var state = _machine.Current;
            var user = CurrentContext.CurrentUser;
            if (state is UserPasswordExpire)
            {
                // An expired password posts the user id, the old password and the new password
                // together, and they count against the password attempt limit.
                _machine.Dispatch(new MultiTextEntryArgs(Max("MaxPasswordAttempts"), user, new[] { Field("user"), Field("password"), Field("newPassword") }));
            }
            else if (state is UserEntryState)
            {
                // The exact-type check means only the Init_Logon state itself, the start of a
                // sign-in, reads kiosk mode and token type before the first dispatch. Subclasses
                // of Init_Logon do not.
                if (state.GetType() == typeof(Init_Logon))
                    ApplyWorkflow();
                // A posted password field, which Render shows only in one-step mode, sends user
                // and password together. Otherwise only the user id is sent.
                if (Request.Form["password"] != null)
                    _machine.Dispatch(new MultiTextEntryArgs(Max("MaxUserAttempts"), user, new[] { Field("user"), Field("password") }));
                else
                    _machine.Dispatch(new TextEntryArgs(Max("MaxUserAttempts"), user, Field("user")));
            }
            else if (state is Check_Password_Base || state is Init_Password_Base || state is Register_User)
            {
                _machine.Dispatch(new TextEntryArgs(Max("MaxPasswordAttempts"), user, Field("password")));
            }
            else if (state is Browser_RegistrationMethod_Selection)
            {
                RegistrationMethod method;
                // An unparseable method leaves the enum's default value.
                Enum.TryParse(Field("method"), out method);
                var contextUser = (ContextUser)user;
                contextUser.CurrentRegistrationMethod = method;
                // The same target fills both the number and the e-mail address. The chosen method
                // decides which one SendOneTimePassword uses.
                contextUser.SelectedNumber = Field("target");
                contextUser.SelectedEmail = Field("target");
                // The handler is attached only around this dispatch and removed in finally even if
                // the dispatch throws, so later posts do not attach it twice.
                state.OneTimePasswordEvent += SendOneTimePassword;
                try
                {
                    _machine.Dispatch(new OTPRequestArgs(Max("MaxOTPAttempts"), user, "", method, _machine.IsKiosk));
                }
                finally
                {
                    state.OneTimePasswordEvent -= SendOneTimePassword;
                }
            }
            else if (state is Browser_RegistrationMethod_Base)
            {
                _machine.Dispatch(new TextEntryArgs(Max("MaxOTPAttempts"), user, Field("code")));
            }
            else if (state is Browser_SecondFactorFingerPrint_Check)
            {
                // The browser reports its fingerprint; the result says whether it is one of the
                // user's registered devices (1) or not (2).
                var contextUser = (ContextUser)user;
                contextUser.SetCurrentFingerprint(Request.Headers, Field("plugins"), Field("fonts"), Field("screen"), Request.UserHostAddress, "", "", "",
                    Field("localStorage") == "true", Field("sessionStorage") == "true", false, Field("cookieEnabled") == "true", Field("timezone"), Field("fingerprintId"));
                IFPComparisonResults comparison;
                var match = contextUser.VerifyFingerprint(out comparison, CurrentContext.IsMobileDevice);
                // A new device's fingerprint is kept with the user's, for its registration to save.
                if (match == FPCompResult.NoMatch)
                    contextUser.AddCurrentFingerPrint();
                _machine.Dispatch(new ResultArgs(true, match == FPCompResult.NoMatch ? 2 : 1));
            }
            else
            {
                // Browser components (certificates, plug-ins) report whether they are installed
                // and their result code.
                int result;
                // A missing or non-numeric result becomes 0.
                int.TryParse(Field("result"), out result);
                _machine.Dispatch(new ResultArgs(Field("installed") == "true", result, Field("message")));
            }
        }

        /// <summary>
        /// Before an OTP request: a new one-time code becomes the user's temporary password and is
        /// delivered by the chosen method (or, for accept/deny, a sign-in request goes to the
        /// user's device).
        /// </summary>
        private void SendOneTimePassword(object sender, ContextUserEventArgs e)
        {
            var user = (ContextUser)e.User;
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // Four random bytes are read as an unsigned integer, reduced modulo 1,000,000 and
            // padded to six digits. For example, 123456 gives "123456" and 42 gives "000042".
            var code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
            // The code is kept on the user as TempPassword before it is sent.
            user.TempPassword = code;
            // The msgOTPText setting is a format string in which {0} is replaced by the code.
            var text = string.Format(Tools.ReadAppSettings("msgOTPText", "Your one-time code is {0}"), code);
            // A method without a case here, such as OATH, KBA or PIN, sends nothing.
            switch (user.CurrentRegistrationMethod)
            {
                case RegistrationMethod.fONE_OTP:
                    OtpGateway.OtpGatewayService.SendSms(user.SelectedNumber, text);
                    break;
                case RegistrationMethod.VOICE:
                    OtpGateway.OtpGatewayService.Call(user.SelectedNumber, text);
                    break;
                case RegistrationMethod.eMAIL_OTP:
                    Tools.SendEmail(new List<string> { user.SelectedEmail }, Tools.ReadAppSettings("OTPEmailSender", "noreply@example.test"), Tools.ReadAppSettings("OTPEmailSubject", "Your one-time code"), text, false, "NorsaNo");
                    break;
                case RegistrationMethod.OOBHELP:
                    // Help-desk delivery mails the code to the user's help desk address, with the
                    // user id in the subject.
                    Tools.SendEmail(new List<string> { user.Helpdesk }, Tools.ReadAppSettings("OTPEmailSender", "noreply@example.test"), "One-time code for " + user.UserID, text, false, "NorsaNo");
                    break;
                case RegistrationMethod.PUSH_NOTIFICATION:
                    PushService.PushNotificationService.Send(user.UserID, text);
                    break;
                case RegistrationMethod.PUSH_NOTIFICATION_ACCEPTDENY:
                    var request = new PushAcceptRequestInfo
                    {
                        Id = Guid.NewGuid(),
                        CreatedTime = DateTime.UtcNow,
                        Status = AcceptRequestRequstStatus.Waiting,
                        EndUserIP = Request.UserHostAddress,
                        CompanyName = MFC.NorsaNo.License.CompanyClass.GetResource("CompanyName"),
                        Title = "Sign-in request",
                        Message = "Accept the sign-in of " + user.UserID + " from " + Request.UserHostAddress + "?"
                    };
                    // The request is stored on the user as SecondFactorRequestInfo before the push
                    // goes out, with its status set to Waiting.
                    user.SecondFactorRequestInfo = request;
                    PushService.PushNotificationService.RequestAcceptDeny(user.UserID, request.Id, request.Message);
                    break;
            }
        }

        private bool IsAuthorizeRequest()
        {
            // The presence of both response_type and client_id marks an OpenID Connect
            // authorization request.
            return Request.QueryString["response_type"] != null && Request.QueryString["client_id"] != null;
        }

        /// <summary>
        /// Success: the user is signed in to forms authentication and gets the post-authentication
        /// token (the user id in its field 1), then goes on to the realm's target.
        /// </summary>
        private void SignInUser()
        {
            var userId = CurrentContext.CurrentUser.UserID;
            FormsAuthentication.SetAuthCookie(userId, false);
            // The ticket version is the shared secret converted to a 16-bit integer, and the
            // conversion throws if the secret cannot be represented that way. The user data is the
            // realm and the user id, so field 1 is the user id, as GetTokenData reads it.
            var ticket = new FormsAuthenticationTicket(Convert.ToInt16(ApplianceEnvironment.SharedSecret), userId, DateTime.Now,
                DateTime.Now.AddMinutes(FormsAuthentication.Timeout.TotalMinutes), false, Tools.RealmName() + "," + userId);
            // HttpOnly keeps page scripts from reading the post-authentication token.
            Response.Cookies.Add(new HttpCookie(ApplianceEnvironment.PostAuthCookieName, FormsAuthentication.Encrypt(ticket)) { HttpOnly = true });
            _signedIn = userId;
            // Any other request stays on the page, which then renders the signed-in form.
            if (IsAuthorizeRequest())
            {
                Continue();
            }
            else if (Request.QueryString["wa"] != null)
            {
                // The WS-Federation request goes on once the browser holds the token.
                Response.Redirect(Request.RawUrl, false);
                Context.ApplicationInstance.CompleteRequest();
            }
        }

        /// <summary>
        /// On to the OpenID Connect authorization with the request's parameters.
        /// </summary>
        private void Continue()
        {
            // The query string, including its leading "?", is passed on unchanged.
            Response.Redirect("OidcAuthorize.aspx" + Request.Url.Query, false);
            Context.ApplicationInstance.CompleteRequest();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // While a redirect is pending, nothing is written, and the machine is not read.
            if (Response.IsRequestBeingRedirected)
                return;
            var state = _machine.Current;
            var user = (ContextUser)CurrentContext.CurrentUser;
            // Two state types keep their text in their own fields. Every other state uses Message.
            var message = state is SecurityViolation_X509 ? ((SecurityViolation_X509)state).Message
                : state is Incorrect_ChangePassword ? ((Incorrect_ChangePassword)state).ErrMsg : state.Message;
            writer.Write("<!DOCTYPE html><html><head><title>Sign in</title></head><body>");
            writer.Write("<p id=\"state\">{0}</p>", state.GetType().Name);
            if (!string.IsNullOrEmpty(message))
                writer.Write("<p id=\"message\">{0}</p>", HttpUtility.HtmlEncode(message));
            // The form posts back to the same URL, so the query parameters of an authorize or
            // WS-Federation request survive every post.
            writer.Write("<form method=\"post\" action=\"{0}\">", HttpUtility.HtmlAttributeEncode(Request.RawUrl));
            if (_signedIn != null)
                writer.Write("<p id=\"signedin\">Signed in as {0}.</p><button name=\"restart\">Sign in again</button>", HttpUtility.HtmlEncode(_signedIn));
            else if (state is Success || state is Failure || state is SecurityViolation || state is SecurityLimitViolation || state is SecurityViolation_X509 || state is Redirect)
                writer.Write("<button name=\"restart\">Start again</button>");
            else if (state is UserPasswordExpire)
                writer.Write(Input("user", "User id", user.UserID) + Input("password", "Password", "", true) + Input("newPassword", "New password", "", true));
            else if (state is UserEntryState)
                writer.Write(Input("user", "User id", "") + (OneStep() ? Input("password", "Password", "", true) : ""));
            else if (state is Check_Password_Base || state is Init_Password_Base || state is Register_User)
                writer.Write(Input("password", "Password", "", true));
            else if (state is Browser_RegistrationMethod_Selection)
                writer.Write(Choices(user));
            else if (state is Browser_RegistrationMethod_KBA_Base)
                writer.Write("<p>{0}; {1}; {2}</p>{3}", HttpUtility.HtmlEncode(user.KBQ1), HttpUtility.HtmlEncode(user.KBQ2), HttpUtility.HtmlEncode(user.KBQ3), Input("code", "Answers, separated by ;", ""));
            else if (state is Browser_RegistrationMethod_AcceptDeny_Base)
                writer.Write("<p>Accept the request on your device, then continue.</p><input type=\"hidden\" name=\"code\" value=\"\" />");
            else if (state is Browser_RegistrationMethod_Base)
                writer.Write(Input("code", "Code", ""));
            else if (state is Browser_SecondFactorFingerPrint_Check)
                writer.Write("<input type=\"hidden\" name=\"plugins\" id=\"plugins\" /><input type=\"hidden\" name=\"screen\" id=\"screen\" /><input type=\"hidden\" name=\"timezone\" id=\"timezone\" /><input type=\"hidden\" name=\"cookieEnabled\" id=\"cookieEnabled\" />"
                    + "<script>plugins.value=Array.from(navigator.plugins).map(p=>p.name).join(',');screen.value=window.screen.width+'x'+window.screen.height;timezone.value=new Date().getTimezoneOffset();cookieEnabled.value=navigator.cookieEnabled;</script>");
            else
                writer.Write("<input type=\"hidden\" name=\"installed\" value=\"false\" />" + Input("result", "Component result", ""));
            // Once the user is signed in, no Continue button is shown, only the restart button
            // written above.
            if (_signedIn == null)
                writer.Write("<button type=\"submit\">Continue</button>");
            writer.Write("</form></body></html>");
        }

        private static bool OneStep()
        {
            var mode = ApplianceEnvironment.Workflow.GUIMode;
            // One-step sign-in, with user and password on one form, applies only to kiosk and
            // mobile modes.
            return mode == MFAEnums.GUIMode.KIOSK_MODE || mode == MFAEnums.GUIMode.MOBILE_MODE;
        }

        private static string Input(string name, string label, string value, bool password = false)
        {
            // Only the value is attribute-encoded. The labels and names are the page's own
            // constants.
            return string.Format("<label>{0} <input name=\"{1}\" type=\"{2}\" value=\"{3}\" /></label>", label, name, password ? "password" : "text", HttpUtility.HtmlAttributeEncode(value));
        }

        /// <summary>
        /// The second factors the user can take, with the user's phones and e-mail addresses.
        /// </summary>
        private static string Choices(ContextUser user)
        {
            var choices = new List<KeyValuePair<RegistrationMethod, string>>();
            // Each phone is offered twice, once for SMS and once for a voice call.
            foreach (var phone in new[] { user.Phone1, user.Phone2, user.Phone3, user.Phone4 }.Where(p => !string.IsNullOrEmpty(p)))
            {
                choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.fONE_OTP, phone));
                choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.VOICE, phone));
            }
            foreach (var email in new[] { user.Email1, user.Email2, user.Email3, user.Email4 }.Where(m => !string.IsNullOrEmpty(m)))
                choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.eMAIL_OTP, email));
            if (!string.IsNullOrEmpty(user.OATHSeed))
                choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.OATH, ""));
            if (user.KbqList != null && user.KbqList.Length > 0)
                choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.KBA, ""));
            if (!string.IsNullOrEmpty(user.PinHash))
                choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.PIN, ""));
            // Both push methods are always offered, whether or not the user has a device.
            choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.PUSH_NOTIFICATION, ""));
            choices.Add(new KeyValuePair<RegistrationMethod, string>(RegistrationMethod.PUSH_NOTIFICATION_ACCEPTDENY, ""));
            // Choosing an option copies its data-target into the hidden target field that Dispatch
            // reads. The option value is the enum name, which Dispatch parses back.
            return "<input type=\"hidden\" name=\"target\" id=\"target\" /><select name=\"method\" onchange=\"target.value=this.options[this.selectedIndex].dataset.target\">"
                + string.Concat(choices.Select(c => string.Format("<option value=\"{0}\" data-target=\"{1}\">{0} {1}</option>", c.Key, HttpUtility.HtmlAttributeEncode(c.Value))))
                + "</select>";
        }
    }
}
