/*
 * Passes debug messages to the MFA.Utilities logger through a single static method.
 */
using MFA.Utilities;

namespace NorsaNo.IdentityModel
{
    public static class Debug
    {
        public static void Show(string msg)
        {
            Logging.LogMsg(msg);
        }
    }
}
