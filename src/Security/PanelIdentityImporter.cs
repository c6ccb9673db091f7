using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace WhiskerHmiService.Security;

/// <summary>
/// Installs a factory provisioning package (<c>.whisker-panel</c>) into this panel's security directory.
///
/// The passphrase comes from the environment or is read once from stdin, and every byte of the
/// identity is written here. Everything is verified before anything lands on disk.
/// </summary>
public static class PanelIdentityImporter
{
    public const string PassphraseEnv = "WHISKER_PANEL_PASSPHRASE";
    public const string RequiredMarker = "PANEL_IDENTITY_REQUIRED.txt";

    private static readonly string[] Members =
    {
        "panel.json",
        "station.cert.pem",
        "station.key.pem",
        "ca_chain.pem",
        "crl.pem",
    };

    /// <summary>An import that failed for a reason worth telling the operator — bad passphrase, wrong
    /// package, key that does not match the certificate, untrusted chain or an expired cert.</summary>
    public sealed class ImportException : Exception
    {
        public ImportException(string message) : base(message) { }
    }

    /// <summary>The outcome of one import, written to stdout as JSON for the operator's terminal.</summary>
    public sealed record Result(string StationName, string Fingerprint, string NotAfterUtc, bool PinLogin);

    /// <summary>Entry point for the package import: prints the outcome as JSON and returns
    /// the exit code — zero only when the identity is installed.</summary>
    public static int Run(string packagePath, string configDir)
    {
        try
        {
            var passphrase = Environment.GetEnvironmentVariable(PassphraseEnv);
            // Stdin is read only when the environment variable is unset or empty. A blank line
            // counts as no passphrase.
            if (string.IsNullOrEmpty(passphrase)) passphrase = Console.ReadLine();
            if (string.IsNullOrEmpty(passphrase))
                throw new ImportException("passphrase required (WHISKER_PANEL_PASSPHRASE or stdin)");

            var result = Import(packagePath, configDir, passphrase);
            Console.WriteLine(JsonSerializer.Serialize(new
            {
                status = "installed",
                stationName = result.StationName,
                fingerprint = result.Fingerprint,
                notAfterUtc = result.NotAfterUtc,
                pinLogin = result.PinLogin,
            }));
            return 0;
        }
        catch (Exception e)
        {
            // Operator-facing messages pass through unchanged. Unexpected exceptions are prefixed
            // with their type so the JSON still says what failed.
            var msg = e is ImportException ? e.Message : e.GetType().Name + ": " + e.Message;
            Console.WriteLine(JsonSerializer.Serialize(new { status = "error", message = msg }));
            // Every failure exits with 2. There is no distinct code per cause; the message carries
            // the detail.
            return 2;
        }
    }

    /// <summary>Decrypts, verifies, and lands the package into <paramref name="configDir"/>:
    /// nothing is written until every check has passed.</summary>
    public static Result Import(string packagePath, string configDir, string passphrase)
    {
        if (!File.Exists(packagePath))
            throw new ImportException($"package not found: {packagePath}");

        Dictionary<string, byte[]> pkg;
        try { pkg = ReadPackage(packagePath); }
        catch (InvalidDataException) { throw new ImportException("not a .whisker-panel package (zip unreadable)"); }

        var panel = ParsePanelJson(pkg["panel.json"]);
        var certPem = Utf8(pkg["station.cert.pem"]);
        var keyPem = Utf8(pkg["station.key.pem"]);
        var caChainPem = Utf8(pkg["ca_chain.pem"]);
        var crlPem = Utf8(pkg["crl.pem"]);

        using var key = ECDsa.Create();
        // A wrong passphrase surfaces as CryptographicException. A PEM without an encrypted PKCS#8
        // block surfaces as ArgumentException, which is why the two are mapped to different
        // messages.
        try { key.ImportFromEncryptedPem(keyPem, passphrase); }
        catch (CryptographicException) { throw new ImportException("passphrase incorrect"); }
        catch (ArgumentException) { throw new ImportException("station.key.pem is not an encrypted PKCS#8 key"); }
        // A key size of 256 is taken to mean P-256. Any other curve size is rejected before the
        // certificate is examined.
        if (key.KeySize != 256)
            throw new ImportException($"station key is not P-256 ({key.KeySize}-bit)");

        X509Certificate2 cert;
        try { cert = X509Certificate2.CreateFromPem(certPem); }
        catch (CryptographicException) { throw new ImportException("station.cert.pem is not a certificate"); }

        using (cert)
        using (var certKey = cert.GetECDsaPublicKey()
                   ?? throw new ImportException("station certificate does not carry an ECDSA key"))
        {
            // The decrypt succeeding proves nothing about which key: it could be another panel's, or one
            // re-generated without re-signing. Checking here turns that into a message.
            if (!certKey.ExportSubjectPublicKeyInfo().AsSpan()
                    .SequenceEqual(key.ExportSubjectPublicKeyInfo()))
                throw new ImportException("station.key.pem does not match station.cert.pem");

            var now = DateTime.UtcNow;
            if (cert.NotAfter.ToUniversalTime() < now)
                throw new ImportException("station certificate expired on " + Iso(cert.NotAfter));
            // Five minutes of clock skew is tolerated for a certificate that has only just become
            // valid. No tolerance is given on expiry.
            if (cert.NotBefore.ToUniversalTime() > now.AddMinutes(5))
                throw new ImportException("station certificate is not valid until " + Iso(cert.NotBefore));

            var chain = SplitChain(caChainPem, "ca_chain.pem in the package");
            using var intermediate = chain.intermediate;
            using var root = chain.root;
            VerifyChains(cert, intermediate, root);
            ParseCrl(crlPem);

            var securityDir = Path.Combine(Path.GetFullPath(configDir), "security");

            // Refuse to overwrite a *different* authority's identity in one motion: that is almost
            // certainly a mix-up.
            var existingChainPath = Path.Combine(securityDir, "ca_chain.pem");
            // The comparison runs only when an existing chain parses and yields a thumbprint. An
            // unreadable or empty existing file returns null and the import proceeds, overwriting
            // it. A re-import from the same root passes.
            if (File.Exists(existingChainPath)
                && ExistingRootThumbprint(existingChainPath) is { } existingRoot
                && !string.Equals(existingRoot, Sha256Hex(root), StringComparison.OrdinalIgnoreCase))
                throw new ImportException("this panel was built for another authority");

            // A stationName that is missing, empty or whitespace falls back to the certificate
            // subject's simple name.
            var stationName = panel.TryGetValue("stationName", out var n) && !string.IsNullOrWhiteSpace(n)
                ? n : cert.GetNameInfo(X509NameType.SimpleName, false);

            // The HMI token rides in the same package, so one import finishes the install. It is
            // validated before anything is written and written last; a token that fails these checks
            // stops the whole import.
            string? hmiAuthJson = null;
            // The token is checked before the first write, so a bad token leaves the existing
            // identity untouched. Its absence is not an error, and pinLogin stays false.
            if (pkg.TryGetValue(HmiAuthMember, out var hmiAuthRaw))
                hmiAuthJson = CheckHmiAuth(hmiAuthRaw, stationName);

            Directory.CreateDirectory(securityDir);
            var certPath = Path.Combine(securityDir, "hmi.cert.pem");
            var keyPath = Path.Combine(securityDir, "hmi.key.pem");
            var chainPath = Path.Combine(securityDir, "ca_chain.pem");
            var crlPath = Path.Combine(securityDir, "crl.pem");

            // Plaintext PKCS#8 at rest, restricted to the current user.
            var plainKeyPem = PemEncoding.WriteString("PRIVATE KEY", key.ExportPkcs8PrivateKey());
            // The key is written and restricted first. The restriction is applied after the
            // rename, so for a short window the file carries inherited permissions.
            WriteText(keyPath, plainKeyPem);
            RestrictToCurrentUser(keyPath);

            WriteText(certPath, cert.ExportCertificatePem() + "\n");
            WriteText(chainPath, caChainPem);
            WriteText(crlPath, crlPem);

            var markerPath = Path.Combine(securityDir, RequiredMarker);
            if (File.Exists(markerPath))
            {
                // Removing the marker signals that an identity is installed. Failing to delete it
                // does not fail the import.
                try { File.Delete(markerPath); } catch (IOException) { /* stale marker is cosmetic */ }
            }

            // Reports whether this package arrived with an HMI token that was installed.
            var pinLogin = false;
            if (hmiAuthJson != null)
            {
                // The token goes into configDir itself, not the security subdirectory. It is
                // written last, after every certificate file.
                var hmiAuthPath = Path.Combine(Path.GetFullPath(configDir), HmiAuthMember);
                WriteText(hmiAuthPath, hmiAuthJson);
                RestrictToCurrentUser(hmiAuthPath);
                pinLogin = true;
            }

            return new Result(
                stationName,
                "SHA256:" + Sha256Hex(cert).ToLowerInvariant(),
                Iso(cert.NotAfter),
                pinLogin);
        }
    }

    /// <summary>The factory's HMI login token, checked before it is written. It has to be strict JSON
    /// with the three fields the HMI logs in with.</summary>
    private static string CheckHmiAuth(byte[] raw, string stationName)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new ImportException(HmiAuthMember + " is not an object");
            var serial = root.TryGetProperty("deviceSerial", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString() ?? "" : "";
            var key = root.TryGetProperty("deviceKey", out var k) && k.ValueKind == JsonValueKind.String
                ? k.GetString() ?? "" : "";
            if (serial.Length == 0 || key.Length == 0
                || !root.TryGetProperty("accountId", out var a) || a.ValueKind != JsonValueKind.Number)
                throw new ImportException(HmiAuthMember + " must carry deviceSerial, accountId and deviceKey");
            // The token must name this panel. The serial is compared case-insensitively against
            // stationName, which comes from panel.json or, failing that, the certificate's simple
            // name.
            if (!string.Equals(serial, stationName, StringComparison.OrdinalIgnoreCase))
                throw new ImportException($"{HmiAuthMember} is for {serial}, not this panel ({stationName})");
            return Encoding.UTF8.GetString(raw);
        }
        catch (JsonException e)
        {
            throw new ImportException(HmiAuthMember + " is not JSON: " + e.Message);
        }
    }

    private static Dictionary<string, byte[]> ReadPackage(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        var found = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var entry in zip.Entries)
        {
            // Entries are matched by exact, case-sensitive full name at the zip root. Anything
            // else, including names inside folders, is skipped without being read. A duplicate
            // name keeps the last copy.
            if (Array.IndexOf(Members, entry.FullName) < 0
                && Array.IndexOf(OptionalMembers, entry.FullName) < 0) continue;
            using var stream = entry.Open();
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            found[entry.FullName] = ms.ToArray();
        }
        var missing = Members.Where(m => !found.ContainsKey(m)).ToList();
        if (missing.Count > 0)
            throw new ImportException("package is missing " + string.Join(", ", missing));
        return found;
    }

    /// <summary>members that may be absent (skipped), independent of <see cref="Members"/> (mandatory)</summary>
    private static readonly string[] OptionalMembers = { HmiAuthMember };

    public const string HmiAuthMember = "hmi_auth.json";

    private static Dictionary<string, string> ParsePanelJson(byte[] raw)
    {
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new ImportException("panel.json is not an object");
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Non-string values are kept as their raw JSON text, so a numeric stationName is used
            // as its digits.
            foreach (var prop in doc.RootElement.EnumerateObject())
                fields[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                    ? prop.Value.GetString() ?? ""
                    : prop.Value.GetRawText();
            // A missing version is accepted as version 1. Any other value, including a number
            // rendered as raw text, must equal "1" exactly.
            if (fields.TryGetValue("version", out var v) && v != "1")
                throw new ImportException($"unsupported package version {v}");
            return fields;
        }
        catch (JsonException e)
        {
            throw new ImportException("panel.json is not JSON: " + e.Message);
        }
    }

    /// <summary>Splits the chain into the intermediate and the root. Taking the pair apart by "which
    /// certificate is self-signed" works however the PEMs are ordered.</summary>
    private static (X509Certificate2 intermediate, X509Certificate2 root) SplitChain(string pem, string what)
    {
        var collection = new X509Certificate2Collection();
        try { collection.ImportFromPem(pem); }
        catch (CryptographicException) { throw new ImportException(what + " is not a PEM certificate chain"); }
        // The chain must hold exactly two certificates. A leaf-only chain or one with extra
        // intermediates is rejected outright.
        if (collection.Count != 2)
            throw new ImportException($"{what} must hold exactly the intermediate and the root ({collection.Count} found)");

        X509Certificate2? rootCert = null;
        X509Certificate2? intermediateCert = null;
        foreach (var c in collection)
        {
            // With exactly two certificates, two self-signed ones leave the intermediate null and
            // two non-self-signed ones leave the root null; both cases fall through to the error
            // below. The ??= keeps the first of any duplicate.
            if (IsSelfSigned(c)) { rootCert ??= c; continue; }
            intermediateCert ??= c;
        }
        if (rootCert is null || intermediateCert is null)
            throw new ImportException(what + " must hold one self-signed root and one intermediate");

        return (intermediateCert, rootCert);
    }

    private static bool IsSelfSigned(X509Certificate2 c)
    {
        // Subject == Issuer is necessary but not sufficient: anyone can write that into a cert.
        // Verifying the self-signature is what proves the cert can be a root.
        if (!c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData))
            return false;
        using var chain = new X509Chain();
        // Trusting the certificate itself as the only anchor means the build succeeds only when
        // its signature verifies under its own key. Validity dates are ignored so an expired root
        // is still classified as a root here; expiry is judged by the full chain build instead.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(c);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
        return chain.Build(c);
    }

    /// <summary>Chains the station certificate to the package's own intermediate and root — the same
    /// anchor the panel installs. CRL checking is off here.</summary>
    private static void VerifyChains(X509Certificate2 leaf, X509Certificate2 intermediate, X509Certificate2 root)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(root);
        chain.ChainPolicy.ExtraStore.Add(intermediate);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
        chain.ChainPolicy.VerificationTime = DateTime.Now;

        if (!chain.Build(leaf))
        {
            var statuses = string.Join("; ", chain.ChainStatus
                .Select(s => s.StatusInformation.Trim())
                .Where(s => s.Length > 0)
                .Distinct());
            throw new ImportException("station certificate does not chain to ca_chain.pem"
                + (statuses.Length > 0 ? ": " + statuses : ""));
        }

        // A successful build alone does not prove the package certificates were used. Requiring
        // both thumbprints among the chain elements means the leaf chained through this exact
        // intermediate and root.
        var thumbprints = chain.ChainElements
            .Select(e => e.Certificate.Thumbprint)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!thumbprints.Contains(root.Thumbprint) || !thumbprints.Contains(intermediate.Thumbprint))
            throw new ImportException("station certificate does not chain through the package intermediate and root");
    }

    /// <summary>A package whose CRL cannot be parsed is rejected here rather than left for the panel's
    /// first load attempt to discover.</summary>
    private static void ParseCrl(string pem)
    {
        try
        {
            // Only the first PEM block is examined, and it must carry the X509 CRL label. The load
            // only proves the CRL parses; neither its signature nor its entries are checked.
            if (!PemEncoding.TryFind(pem, out var fields) || pem[fields.Label] != "X509 CRL")
                throw new ImportException("crl.pem is not an X509 CRL");
            var der = Convert.FromBase64String(pem[fields.Base64Data]);
            CertificateRevocationListBuilder.Load(der, out _);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            throw new ImportException("crl.pem is not an X509 CRL: " + e.Message);
        }
    }

    /// <summary>The SHA-256 of the self-signed certificate in an existing ca_chain.pem — used to tell
    /// a re-import of the same authority's identity from a different authority's.</summary>
    private static string? ExistingRootThumbprint(string chainPath)
    {
        var collection = new X509Certificate2Collection();
        try { collection.ImportFromPemFile(chainPath); }
        catch (CryptographicException) { return null; }
        if (collection.Count == 0) return null;
        // When no self-signed certificate is found, the last certificate in the file is taken as
        // the root. The package format puts no order on the PEMs, so this fallback can pick the
        // intermediate, which then fails to match and reports another authority.
        var self = collection.Cast<X509Certificate2>().FirstOrDefault(IsSelfSigned)
                   ?? collection[collection.Count - 1];
        return Sha256Hex(self);
    }

    private static void WriteText(string path, string text)
    {
        // Each file is written in full to a side file and then renamed over the target, so a
        // reader never sees a half-written file. The files are replaced one by one, though; a
        // failure midway leaves a mix of old and new.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    /// <summary>Restricts the file to the current user only: dropping inherited rules on
    /// Windows, mode 0600 elsewhere.</summary>
    private static void RestrictToCurrentUser(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                return;
            }
            var user = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            if (user is null) return;
            var info = new FileInfo(path);
            var acl = info.GetAccessControl();
            // Protecting the ACL with preserveInheritance false discards inherited rules. Explicit
            // rules are then removed so the current user is the only entry.
            acl.SetAccessRuleProtection(true, false);
            foreach (System.Security.AccessControl.FileSystemAccessRule rule
                     in acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
                acl.RemoveAccessRule(rule);
            acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                user, System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            info.SetAccessControl(acl);
        }
        catch (Exception e) when (e is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"warning: could not restrict {path} to the current user: {e.Message}");
        }
    }

    private static string Utf8(byte[] b) => Encoding.UTF8.GetString(b);

    private static string Sha256Hex(X509Certificate2 c) =>
        Convert.ToHexString(SHA256.HashData(c.RawData));

    private static string Iso(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
}
