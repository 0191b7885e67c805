using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Security.Tests
{
    /// <summary>
    /// The tests' signing certificate (Data/signing.pfx), put into the machine store where the code
    /// looks it up by serial, with its private key where Mono finds it for the store certificate: in
    /// a key container named after Mono's hash of the certificate (see host/InstallCertificate.cs).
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
            var mono = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            var hash = (byte[])mono.GetProperty("Hash").GetValue(Activator.CreateInstance(mono, pfx.RawData));
            var container = new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", ""), Flags = CspProviderFlags.UseMachineKeyStore };
            // Mono keeps a container's first key: an earlier one goes, and the key is stored only
            // once imported.
            using (var earlier = new RSACryptoServiceProvider(container))
                earlier.PersistKeyInCsp = false;
            using (var key = new RSACryptoServiceProvider(container))
            {
                key.ImportParameters(((RSA)pfx.PrivateKey).ExportParameters(true));
                key.PersistKeyInCsp = true;
            }
            return pfx;
        }
    }
}
