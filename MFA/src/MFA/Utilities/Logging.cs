using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace MFA.Utilities
{
    /// <summary>
    /// The appliance log. Each message is appended as one tab-separated line to the file that the
    /// setting "LogFile" names (relative paths are taken from the application's folder); messages
    /// above the level the setting "LogLevel" gives (default 3, info) are left out.
    /// </summary>
    public static class Logging
    {
        public const int LOGERROR = 1;
        public const int LOGERR = LOGERROR;
        public const int LOGWARN = 2;
        public const int LOGINFO = 3;
        public const int LOGDEBUG = 4;
        public const int LOGAUDIT = LOGINFO;

        /// <summary>
        /// The provider id of the sign-in's extended log entries.
        /// </summary>
        public const int LogProviderMFC = 3;

        public enum LogVerbosity
        {
            Basic = 1,
            Complex = 4
        }

        private static readonly object _lock = new object();
        private static int _errorId;

        public static void LogMsg(string message, int level = LOGINFO, int verbosity = 1, int eventId = 0, string source = "", object data = null, string userId = "", int debugStackDepth = 0)
        {
            Write(level, eventId, userId, message);
        }

        /// <summary>
        /// An audit entry of the sign-in: event id, level, user and message.
        /// </summary>
        public static void LogExtendedMsg(int eventId, int level, string userId, string message, int provider = LogProviderMFC, string source = "", object data = null)
        {
            Write(level, eventId, userId, message);
        }

        public static void LogExtendedMsg(int eventId, TraceEventType eventType, int provider, string userId, string message, string source, Dictionary<string, object> parameters)
        {
            var level = eventType <= TraceEventType.Error ? LOGERROR : eventType == TraceEventType.Warning ? LOGWARN : eventType == TraceEventType.Information ? LOGINFO : LOGDEBUG;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                    message += string.Format(" {0}={1}", parameter.Key, parameter.Value);
            }
            Write(level, eventId, userId, message);
        }

        /// <summary>
        /// A new id for an error entry, unique in this process.
        /// </summary>
        public static int GetErrorID()
        {
            return 90000 + Interlocked.Increment(ref _errorId);
        }

        private static void Write(int level, int eventId, string userId, string message)
        {
            var file = Tools.ReadAppSettings("LogFile", "");
            if (string.IsNullOrEmpty(file) || level > Tools.ReadIntAppSettings("LogLevel", LOGINFO))
                return;
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}{5}", DateTime.UtcNow, level, eventId, userId, message, Environment.NewLine);
            try
            {
                lock (_lock)
                    File.AppendAllText(file, line);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
