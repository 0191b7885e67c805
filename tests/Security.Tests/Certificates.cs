using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests
{
    /// <summary>
    /// The tests' signing certificate (Data/signing.pfx), put into the machine store where the code
    /// looks it up by serial.
    /// </summary>
    public static class Certificates
    {
        public const string SigningSerial = "7E57C0DE0001";

        public static X509Certificate2 InstallSigningCertificate()
        {
            var pfx = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "signing.pfx"), "tests", X509KeyStorageFlags.Exportable);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            if (store.Certificates.Find(X509FindType.FindByThumbprint, pfx.Thumbprint, false).Count == 0)
                store.Add(new X509Certificate2(pfx.RawData));
            store.Close();
            return pfx;
        }
    }
}
