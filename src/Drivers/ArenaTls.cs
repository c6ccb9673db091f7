using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WhiskerHmiService.Drivers;

/// <summary>
/// Client TLS for the panel's data interface: presents the panel's client certificate,
/// validates the server against our own trust anchors, and adds optional SHA-256
/// fingerprint pinning.
/// </summary>
public sealed class ArenaTls
{
    private readonly X509Certificate2 _clientCert;
    private readonly X509Certificate2Collection _trustAnchors;
    private readonly string? _pinnedFingerprint;
    private readonly ILogger _logger;
    private readonly string _deviceName;

    /// <summary>
    /// Base directory the relative TLS filenames resolve against. Defaults to the
    /// application's base directory.
    /// </summary>
    public static string BaseDir { get; set; } = AppContext.BaseDirectory;

    /// <summary>
    /// User-facing text for "this PC has no panel identity".
    /// </summary>
    public const string NoIdentityText =
        "No panel identity installed on this PC — use Import panel identity… in the panel's menu";

    private ArenaTls(X509Certificate2 clientCert, X509Certificate2Collection anchors,
                     string? pinnedFingerprint, ILogger logger, string deviceName)
    {
        _clientCert = clientCert;
        _trustAnchors = anchors;
        _pinnedFingerprint = pinnedFingerprint;
        _logger = logger;
        _deviceName = deviceName;
    }

    /// <summary>Load the client identity + CA bundle for a device. Never returns null —
    /// a device that asked for TLS without usable PEMs is a configuration error to surface.</summary>
    public static ArenaTls Load(DeviceConfig cfg, ILogger logger)
    {
        string certPath = Resolve(cfg.ClientCertPem ?? Path.Combine("security", "hmi.cert.pem"));
        string keyPath  = Resolve(cfg.ClientKeyPem  ?? Path.Combine("security", "hmi.key.pem"));
        string anchorPath = Resolve(cfg.CaChainPem  ?? Path.Combine("security", "ca_chain.pem"));

        // No client identity installed: refuse with a readable message.
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            // Prefer the installer's cause line (PANEL_IDENTITY_REQUIRED.txt) over the bare text.
            string usable = NoIdentityMessage(Path.GetDirectoryName(certPath));
            // The message logged and thrown is the same text the operator sees, so the paths stay
            // out of the exception.
            logger.LogError("ArenaTCP {Name}: {Msg} (looked for {Cert}, {Key})", cfg.Name, usable, certPath, keyPath);
            throw new InvalidOperationException(usable);
        }
        // The identity check runs first so a missing identity reports the operator-facing text,
        // not this file error.
        if (!File.Exists(anchorPath))
            throw new FileNotFoundException($"TLS enabled for {cfg.Name} but CA chain not found ({anchorPath})");

        // Rebuild the client certificate as an in-memory PFX.
        var pem = X509Certificate2.CreateFromPemFile(certPath, keyPath);  // PEM → DER-backed cert, key attached
        // The PEM-loaded key can be ephemeral, and SslStream on Windows cannot present such a key
        // as a client certificate; round-tripping through PFX export gives a certificate whose key
        // the TLS stack can use.
        var pfx = new X509Certificate2(pem.Export(X509ContentType.Pfx));

        var anchors = new X509Certificate2Collection();
        anchors.ImportFromPemFile(anchorPath);
        if (anchors.Count == 0)
            throw new InvalidDataException($"No certificates in CA chain {anchorPath}");

        // A malformed fingerprint normalizes to null and turns pinning off rather than failing the
        // load.
        string? pin = NormalizeFingerprint(cfg.ServerFingerprint);
        logger.LogInformation("ArenaTCP {Name}: TLS client cert {Subject} (fp {Fp}), {Anchors} trust anchor(s){Pin}",
            cfg.Name, pfx.Subject, Fingerprint(pfx)[..16], anchors.Count,
            pin == null ? "" : ", server pinned to " + pin[..16] + "…");
        return new ArenaTls(pfx, anchors, pin, logger, cfg.Name);
    }

    public SslStream Wrap(Stream inner, string host)
    {
        var ssl = new SslStream(inner, leaveInnerStreamOpen: false, ValidateServer);
        var opts = new SslClientAuthenticationOptions
        {
            TargetHost         = host,
            ClientCertificates = new X509CertificateCollection { _clientCert },
            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            AllowRenegotiation = false,
        };
        // Synchronous handshake; a ValidateServer false result surfaces here as an
        // AuthenticationException, which HealthError classes as ConnLost.
        ssl.AuthenticateAsClient(opts);
        _logger.LogInformation("ArenaTCP {Name}: TLS {Proto} {Cipher} established",
            _deviceName, ssl.SslProtocol, ssl.NegotiatedCipherSuite);
        return ssl;
    }

    private bool ValidateServer(object _, X509Certificate? certificate,
                                X509Chain? platformChain, SslPolicyErrors errors)
    {
        // Judge the server certificate against our own trust anchors; returning false
        // makes the handshake fail.
        if (certificate is null)
        {
            _logger.LogWarning("ArenaTCP {Name}: server presented no certificate", _deviceName);
            return false;
        }

        // Copy into an X509Certificate2 so the chain builder and the fingerprint can use RawData
        // and Subject.
        var server = new X509Certificate2(certificate);
        using var chain = new X509Chain();
        // CustomRootTrust makes only the loaded anchors count as roots; the machine's root store
        // is not consulted, so a publicly trusted certificate fails unless its root is in the CA
        // chain file.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(_trustAnchors);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        // Let the builder use the intermediates the server supplied.
        if (platformChain is not null)
            foreach (var el in platformChain.ChainElements)
                if (!el.Certificate.Equals(server))
                    chain.ChainPolicy.ExtraStore.Add(el.Certificate);

        if (!chain.Build(server))
        {
            // ChainStatus holds one entry per failure reason, e.g. "untrusted root; expired", so
            // the log names every cause at once.
            string why = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()));
            _logger.LogWarning("ArenaTCP {Name}: server cert {Subject} rejected — {Why}",
                _deviceName, server.Subject, why);
            return false;
        }

        // A certificate the CA issued to another device must not stand in for this one, so the
        // name the platform checked against the host we dialled has to match.
        if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
        {
            _logger.LogWarning("ArenaTCP {Name}: server cert {Subject} does not name the host it was reached at",
                _deviceName, server.Subject);
            return false;
        }

        // The pin is checked only after the chain and the name, so a pinned certificate must also
        // chain to an anchor and name the host; pinning narrows trust and never widens it.
        if (_pinnedFingerprint is not null)
        {
            string fp = Fingerprint(server);
            // Both sides are uppercase hex from Convert.ToHexString and NormalizeFingerprint; the
            // ignore-case compare is a second guard against mixed case.
            if (!string.Equals(fp, _pinnedFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("ArenaTCP {Name}: server fingerprint {Fp} does not match pin {Pin}",
                    _deviceName, fp[..16], _pinnedFingerprint[..16]);
                return false;
            }
        }
        return true;
    }

    private static string Resolve(string path) =>
        Path.IsPathRooted(path) ? path : Path.Combine(BaseDir, path);

    /// <summary>
    /// SHA-256 over the DER encoding: 32 bytes, 64 hex characters, matching the length
    /// NormalizeFingerprint requires.
    /// </summary>
    private static string Fingerprint(X509Certificate2 c) =>
        Convert.ToHexString(SHA256.HashData(c.RawData));

    /// <summary>The generic no-identity text, with the cause line the installer recorded
    /// in the security directory appended when there is one.</summary>
    private static string NoIdentityMessage(string? securityDir)
    {
        if (securityDir is null) return NoIdentityText;
        try
        {
            string marker = Path.Combine(securityDir, "PANEL_IDENTITY_REQUIRED.txt");
            if (File.Exists(marker))
            {
                // Only the first non-blank line is used; a marker file with only blank lines falls
                // through to the generic text.
                string? line = File.ReadLines(marker)
                                   .Select(l => l.Trim())
                                   .FirstOrDefault(l => l.Length > 0);
                if (!string.IsNullOrEmpty(line))
                    return NoIdentityText + " (" + line + ")";
            }
        }
        catch (IOException) { /* unreadable — fall back to the generic wording */ }
        return NoIdentityText;
    }

    /// <summary>Accept "SHA256:8EF1:...:C5DB" or bare hex; strip prefix/colons; null if it
    /// isn't 32 bytes of hex.</summary>
    private static string? NormalizeFingerprint(string? fp)
    {
        if (string.IsNullOrWhiteSpace(fp)) return null;
        string s = fp.Trim();
        // Strips the 7-character "SHA256:" prefix; "SHA256:8E:F1" becomes "8EF1" after colon
        // removal.
        if (s.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) s = s[7..];
        s = s.Replace(":", "").Replace(" ", "").ToUpperInvariant();
        // 64 hex characters is 32 bytes; any other length gives null, which means no pin. Non-hex
        // characters are not rejected here, and such a pin never matches.
        return s.Length == 64 ? s : null;
    }
}
