using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests
{
    /// <summary>
    /// The tests' signing certificate (Data/signing.pfx), installed as start.sh installs the
    /// site's (host/InstallCertificate.cs): in the machine store where the code looks it up by
    /// serial, with its private key where Mono finds it.
    /// </summary>
    public static class Certificates
    {
        public const string SigningSerial = "7E57C0DE0001";

        public static X509Certificate2 InstallSigningCertificate()
        {
            return InstallCertificate.Install(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "signing.pfx"), "tests");
        }
    }
}
