using System;
using System.IO;

namespace MFA.Utilities
{
    /// <summary>
    /// The appliance log. Each message is appended as one line to the file that the setting
    /// "LogFile" names (relative paths are taken from the application's folder).
    /// </summary>
    public static partial class Logging
    {
        private static readonly object _lock = new object();

        public static void LogMsg(string message, int level = 3, int verbosity = 1, int eventId = 0, string source = "", object data = null, string userId = "", int debugStackDepth = 0)
        {
            Write(string.Format("{0:u}\t{1}\t{2}\t{3}\t{4}", DateTime.UtcNow, level, eventId, userId, message));
        }

        private static void Write(string line)
        {
            var file = Tools.ReadAppSettings("LogFile", "");
            if (string.IsNullOrEmpty(file))
                return;
            if (!Path.IsPathRooted(file))
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            try
            {
                lock (_lock)
                    File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
