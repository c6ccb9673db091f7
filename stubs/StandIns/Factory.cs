// Stand-in for the factory provisioning tool that makes .whisker-panel packages (a plain stand-in,
// written from what PanelIdentityImporter checks). It keeps its authority (a root CA and an
// intermediate) in <out>/ca and reuses it, so packages made in one folder share one authority.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace StandIns;

public static class Factory
{
    /// <summary>
    /// Writes &lt;station&gt;.whisker-panel into outDir, and beside it the panel stand-in's
    /// server.cert.pem / server.key.pem (naming the panel's address) and ca_chain.pem. Returns the
    /// package path.
    /// </summary>
    public static string Make(string outDir, string station, string passphrase, bool hmiAuth, string panelIp = "127.0.0.1")
    {
        var caDir = Path.Combine(outDir, "ca");
        Directory.CreateDirectory(caDir);
        using var root = Authority(caDir, "root", null);
        using var intermediate = Authority(caDir, "intermediate", root);
        var caChain = intermediate.ExportCertificatePem() + "\n" + root.ExportCertificatePem() + "\n";

        using var stationKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var stationCert = Issue("CN=" + station, stationKey, intermediate, false, TimeSpan.FromDays(365));
        var crl = new CertificateRevocationListBuilder().Build(
            intermediate, 1, DateTimeOffset.UtcNow.AddDays(30), HashAlgorithmName.SHA256);

        var members = new Dictionary<string, string>
        {
            ["panel.json"] = JsonSerializer.Serialize(new { version = "1", stationName = station }),
            ["station.cert.pem"] = stationCert.ExportCertificatePem() + "\n",
            ["station.key.pem"] = stationKey.ExportEncryptedPkcs8PrivateKeyPem(passphrase,
                new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000)),
            ["ca_chain.pem"] = caChain,
            ["crl.pem"] = PemEncoding.WriteString("X509 CRL", crl),
        };
        if (hmiAuth)
            members["hmi_auth.json"] = JsonSerializer.Serialize(new
            {
                deviceSerial = station,
                accountId = RandomNumberGenerator.GetInt32(1, int.MaxValue),
                deviceKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            });

        var package = Path.Combine(outDir, station + ".whisker-panel");
        File.Delete(package);
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
            foreach (var (name, text) in members)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write(text);

        using var serverKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var serverCert = Issue("CN=panel", serverKey, intermediate, false, TimeSpan.FromDays(365), panelIp);
        File.WriteAllText(Path.Combine(outDir, "server.cert.pem"), serverCert.ExportCertificatePem() + "\n");
        File.WriteAllText(Path.Combine(outDir, "server.key.pem"), serverKey.ExportPkcs8PrivateKeyPem());
        File.WriteAllText(Path.Combine(outDir, "ca_chain.pem"), caChain);
        return package;
    }

    /// <summary>Loads a CA certificate with its key from caDir, or makes and saves it.</summary>
    private static X509Certificate2 Authority(string caDir, string name, X509Certificate2? issuer)
    {
        string certPath = Path.Combine(caDir, name + ".cert.pem"), keyPath = Path.Combine(caDir, name + ".key.pem");
        if (File.Exists(certPath))
            return X509Certificate2.CreateFromPemFile(certPath, keyPath);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var cert = Issue($"CN=Whisker factory {name} CA", key, issuer, true, TimeSpan.FromDays(issuer is null ? 3650 : 1825));
        File.WriteAllText(certPath, cert.ExportCertificatePem());
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        return cert;
    }

    private static X509Certificate2 Issue(string subject, ECDsa key, X509Certificate2? issuer, bool ca, TimeSpan life, string? ip = null)
    {
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        if (ip is not null)
        {
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Parse(ip));
            request.CertificateExtensions.Add(names.Build());
        }
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(ca
            ? X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign
            : X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyAgreement, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var notBefore = DateTimeOffset.UtcNow.AddHours(-1);
        if (issuer is null)
            return request.CreateSelfSigned(notBefore, notBefore + life);
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(issuer, true, false));
        using var cert = request.Create(issuer, notBefore, notBefore + life, RandomNumberGenerator.GetBytes(12));
        return cert.CopyWithPrivateKey(key);
    }
}
