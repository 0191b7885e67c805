// Installs the realm's signing certificate with its private key into Mono's machine store
// (LocalMachine\My), replacing any certificate there with the same serial number. Mono hands back
// the private key of a store certificate only when a key container named after the certificate's
// hash exists, so the key is persisted in such a container.
// Usage: mono InstallCertificate.exe <file.pfx> <password>
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

static class InstallCertificate
{
    static int Main(string[] args)
    {
        var pfx = new X509Certificate2(args[0], args[1], X509KeyStorageFlags.Exportable);
        var key = ((RSA)pfx.PrivateKey).ExportParameters(true);

        var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        foreach (var old in store.Certificates.Find(X509FindType.FindBySerialNumber, pfx.SerialNumber, false))
            store.Remove(old);
        store.Add(new X509Certificate2(pfx.RawData));
        store.Close();

        var container = BitConverter.ToString(new Mono.Security.X509.X509Certificate(pfx.RawData).Hash).Replace("-", "");
        var csp = new CspParameters { KeyContainerName = container, Flags = CspProviderFlags.UseMachineKeyStore };
        // Mono keeps a container's first key (setting PersistKeyInCsp stores the key it has then):
        // drop an earlier container, and persist only after the import.
        using (var earlier = new RSACryptoServiceProvider(csp))
            earlier.PersistKeyInCsp = false;
        var rsa = new RSACryptoServiceProvider(csp);
        rsa.ImportParameters(key);
        rsa.PersistKeyInCsp = true;

        Console.WriteLine("Installed certificate " + pfx.SerialNumber + " (" + pfx.Subject + ")");
        return 0;
    }
}
