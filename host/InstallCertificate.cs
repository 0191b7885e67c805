// Installs the realm's signing certificate with its private key into Mono's machine store
// (LocalMachine\My), replacing any certificate there with the same serial number. Mono hands back
// the private key of a store certificate only when a key container named after the certificate's
// hash exists, so the key is persisted in such a container. The tests install theirs with it too.
// Usage: mono InstallCertificate.exe <file.pfx> <password>
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

static class InstallCertificate
{
    static int Main(string[] args)
    {
        var pfx = Install(args[0], args[1]);
        Console.WriteLine("Installed certificate " + pfx.SerialNumber + " (" + pfx.Subject + ")");
        return 0;
    }

    public static X509Certificate2 Install(string file, string password)
    {
        var pfx = new X509Certificate2(file, password, X509KeyStorageFlags.Exportable);
        var key = ((RSA)pfx.PrivateKey).ExportParameters(true);

        var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        foreach (var old in store.Certificates.Find(X509FindType.FindBySerialNumber, pfx.SerialNumber, false))
            store.Remove(old);
        store.Add(new X509Certificate2(pfx.RawData));
        store.Close();

        // Mono's own hash of the certificate (Mono.Security, which only Mono has).
        var mono = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
        var hash = (byte[])mono.GetProperty("Hash").GetValue(Activator.CreateInstance(mono, pfx.RawData));
        var csp = new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", ""), Flags = CspProviderFlags.UseMachineKeyStore };
        // Mono keeps a container's first key (setting PersistKeyInCsp stores the key it has then):
        // drop an earlier container, and persist only after the import.
        using (var earlier = new RSACryptoServiceProvider(csp))
            earlier.PersistKeyInCsp = false;
        using (var rsa = new RSACryptoServiceProvider(csp))
        {
            rsa.ImportParameters(key);
            rsa.PersistKeyInCsp = true;
        }
        return pfx;
    }
}
