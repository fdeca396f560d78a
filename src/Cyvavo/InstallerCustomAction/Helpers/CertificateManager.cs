/*
 * Returns the thumbprint of a server-authentication certificate for a host name, reusing a
 * long-lived match from the local machine's personal store or else creating a self-signed one.
 * Both the personal and trusted root stores are opened read-write. A reused certificate is added
 * to trusted root if missing, while a new one goes into both stores. The finally block closes both
 * stores on every path.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Cyvavo.InstallerCustomAction.Helpers
{
    internal class CertificateManager
    {
        public static string CreateAndGetCertificateThumbprint(string hostname)
        {
            // Despite its name, root is the personal (My) store, where the certificate and its
            // private key are kept.
            var root = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            var trusted = new X509Store(StoreName.Root, StoreLocation.LocalMachine);

            try
            {
                var distinguishedName = $"CN={hostname}";

                root.Open(OpenFlags.ReadWrite);
                trusted.Open(OpenFlags.ReadWrite);

                // A match counts only if it stays valid for more than a year from now, and the
                // earliest NotBefore wins; one expiring in six months is skipped and a new
                // certificate is made.
                var existingCert = root.Certificates
                    .Find(X509FindType.FindBySubjectDistinguishedName, distinguishedName, false)
                    .OfType<X509Certificate2>() // Ensure certificates are of type X509Certificate2
                    .Where(cert => cert.NotAfter > DateTime.UtcNow.AddYears(1))
                    .OrderBy(cert => cert.NotBefore)
                    .FirstOrDefault();

                if (existingCert != null)
                {
                    // Check if the certificate already exists in the Trusted Root Certification Authorities store
                    if (!trusted.Certificates.OfType<X509Certificate2>().Any(c => c.Thumbprint == existingCert.Thumbprint))
                    {
                        trusted.Add(existingCert);
                    }

                    return existingCert.Thumbprint;
                }

                // We'll generate 2048-bit RSA key-pair.
                using (var rsa = RSA.Create(2048))
                {
                    var request = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pkcs1);

                    // We'll require at least basic digital signature (0x80) & key encipherment (0x20)
                    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                        new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                    // Marks the certificate as an end entity rather than a CA, with no path length
                    // constraint.
                    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                    request.CertificateExtensions.Add(new X509KeyUsageExtension(
                        X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));
                    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

                    // Adding Subject Alternative Names for the host name and the loopback addresses
                    var sanBuilder = new SubjectAlternativeNameBuilder();
                    sanBuilder.AddDnsName(hostname);
                    sanBuilder.AddIpAddress(IPAddress.Loopback); // 127.0.0.1
                    sanBuilder.AddIpAddress(IPAddress.IPv6Loopback); // ::1 for IPv6 localhost
                    request.CertificateExtensions.Add(new X509Extension("2.5.29.17", sanBuilder.Build(false).RawData,
                        false));

                    // Starting validity a day back means it is valid at once even if clocks differ
                    // slightly, and fifty years keeps it past the one-year reuse filter for
                    // decades.
                    var certificate = request.CreateSelfSigned(
                        // Active immediately
                        new DateTimeOffset(DateTime.UtcNow.AddDays(-1)),
                        // Expires in 50 years
                        new DateTimeOffset(DateTime.UtcNow.AddYears(50)));

                    var export = certificate.Export(X509ContentType.Pfx);
                    // The PFX round trip reimports the key into the machine key set with
                    // PersistKeySet, so the private key stays usable from the store; the null
                    // password matches the unprotected export.
                    var cert = new X509Certificate2(export, (string)null,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable |
                        X509KeyStorageFlags.PersistKeySet);

                    root.Add(cert);
                    trusted.Add(cert);

                    // Return the thumbprint of the new certificate
                    return cert.Thumbprint;
                }
            }
            finally
            {
                root.Close();
                trusted.Close();
            }
        }
    }
}
