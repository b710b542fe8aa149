/*
 * The stand-in's TLS certificate: a self-signed certificate for localhost, made at the first start
 * and kept as two PEM files in the stand-in's folder, localhost.pem (the certificate only, for
 * SSL_CERT_FILE or curl --cacert) and localhost.key (its private key). Later starts reuse the
 * files until the certificate expires.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GaltaNix.Stubs;

public static class LocalhostCertificate
{
    public static X509Certificate2 LoadOrCreate(string folder)
    {
        Directory.CreateDirectory(folder);
        var certPath = Path.Combine(folder, "localhost.pem");
        var keyPath = Path.Combine(folder, "localhost.key");
        if (File.Exists(certPath) && File.Exists(keyPath))
        {
            using var stored = X509Certificate2.CreateFromPemFile(certPath, keyPath);
            if (stored.NotAfter > DateTime.Now.AddDays(1))
            {
                return Exportable(stored);
            }
        }

        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        names.AddIpAddress(IPAddress.IPv6Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));

        File.WriteAllText(certPath, created.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        return Exportable(created);
    }

    /// <summary>Kestrel on Windows needs a key it can use from its store, so it gets a PKCS#12 copy.</summary>
    private static X509Certificate2 Exportable(X509Certificate2 certificate) =>
        X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
}
