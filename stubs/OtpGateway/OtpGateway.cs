// Stand-in for the SMS and voice-call services that deliver one-time codes to the users' phones.
// The real services cannot be had here: this one delivers nothing, it appends each message it is
// given, as one tab-separated line "time, channel (sms/voice), phone number, text", to the outbox
// file the setting "OtpGatewayOutbox" names (default App_Data/otp-outbox.log), where a run reads it.
using System;
using System.Configuration;
using System.IO;
using System.Web.Hosting;

namespace OtpGateway
{
    public static class OtpGatewayService
    {
        private static readonly object _lock = new object();

        public static void SendSms(string phoneNumber, string text)
        {
            Deliver("sms", phoneNumber, text);
        }

        public static void Call(string phoneNumber, string text)
        {
            Deliver("voice", phoneNumber, text);
        }

        private static void Deliver(string channel, string phoneNumber, string text)
        {
            if (string.IsNullOrEmpty(phoneNumber))
                throw new ArgumentException("No phone number to deliver to.");
            var file = ConfigurationManager.AppSettings["OtpGatewayOutbox"] ?? "App_Data/otp-outbox.log";
            if (!Path.IsPathRooted(file))
                file = Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory, file);
            lock (_lock)
                File.AppendAllText(file, string.Join("\t", DateTime.UtcNow.ToString("o"), channel, phoneNumber, text.Replace('\t', ' ').Replace('\n', ' ')) + Environment.NewLine);
        }
    }
}
