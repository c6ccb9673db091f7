using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using StandIns;
using WhiskerHmiService.Security;
using static WhiskerHmiService.Tests.TestSupport;

namespace WhiskerHmiService.Tests;

/// <summary>--import-identity through Program, with packages from the factory stand-in.</summary>
public class IdentityImportTests
{
    private const string Passphrase = "factory-secret";

    private static (int Code, JsonElement Result) Import(string package, string configDir, string? env = Passphrase, string? stdin = null)
    {
        Environment.SetEnvironmentVariable(PanelIdentityImporter.PassphraseEnv, env);
        var (code, output) = RunProgram(["--import-identity", package, "--config", configDir], stdin);
        return (code, JsonDocument.Parse(output).RootElement);
    }

    /// <summary>A copy of the package with one member replaced, or removed when text is null.</summary>
    private static string Mutate(string package, string member, string? text)
    {
        var copy = Path.Combine(TempDir(), Path.GetFileName(package));
        File.Copy(package, copy);
        using var zip = ZipFile.Open(copy, ZipArchiveMode.Update);
        zip.GetEntry(member)?.Delete();
        if (text is not null)
            using (var w = new StreamWriter(zip.CreateEntry(member).Open())) w.Write(text);
        return copy;
    }

    private static string Member(string package, string member)
    {
        using var zip = ZipFile.OpenRead(package);
        using var r = new StreamReader(zip.GetEntry(member)!.Open());
        return r.ReadToEnd();
    }

    [Fact]
    public void GoodPackage_InstallsIdentityAndToken()
    {
        var package = Factory.Make(TempDir(), "PANEL-7", Passphrase, hmiAuth: true);
        var config = TempDir();
        var security = Directory.CreateDirectory(Path.Combine(config, "security")).FullName;
        File.WriteAllText(Path.Combine(security, PanelIdentityImporter.RequiredMarker), "no identity yet");

        var (code, result) = Import(package, config);

        Assert.Equal(0, code);
        Assert.Equal("installed", result.GetProperty("status").GetString());
        Assert.Equal("PANEL-7", result.GetProperty("stationName").GetString());
        Assert.True(result.GetProperty("pinLogin").GetBoolean());
        Assert.NotNull(result.GetProperty("notAfterUtc").GetString());
        using var cert = X509Certificate2.CreateFromPemFile(
            Path.Combine(security, "hmi.cert.pem"), Path.Combine(security, "hmi.key.pem"));
        Assert.Equal("SHA256:" + Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant(),
            result.GetProperty("fingerprint").GetString());
        Assert.StartsWith("-----BEGIN PRIVATE KEY-----", File.ReadAllText(Path.Combine(security, "hmi.key.pem")));
        Assert.Equal(Member(package, "ca_chain.pem"), File.ReadAllText(Path.Combine(security, "ca_chain.pem")));
        Assert.True(File.Exists(Path.Combine(security, "crl.pem")));
        Assert.Equal(Member(package, "hmi_auth.json"), File.ReadAllText(Path.Combine(config, "hmi_auth.json")));
        Assert.False(File.Exists(Path.Combine(security, PanelIdentityImporter.RequiredMarker)));
        if (!OperatingSystem.IsWindows())
            foreach (var secret in new[] { Path.Combine(security, "hmi.key.pem"), Path.Combine(config, "hmi_auth.json") })
                Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(secret));
    }

    [Fact]
    public void PassphraseFromStdin_WhenTheVariableIsUnset()
    {
        var package = Factory.Make(TempDir(), "PANEL-8", Passphrase, hmiAuth: false);
        var config = TempDir();

        var (code, result) = Import(package, config, env: null, stdin: Passphrase + "\n");

        Assert.Equal(0, code);
        Assert.False(result.GetProperty("pinLogin").GetBoolean());
        Assert.True(File.Exists(Path.Combine(config, "security", "hmi.cert.pem")));
    }

    [Theory]
    [InlineData("wrong passphrase", "passphrase incorrect")]
    [InlineData("other key", "station.key.pem does not match station.cert.pem")]
    [InlineData("expired", "station certificate expired on")]
    [InlineData("other chain", "station certificate does not chain to ca_chain.pem")]
    [InlineData("missing member", "package is missing crl.pem")]
    [InlineData("other station token", "hmi_auth.json is for PANEL-X, not this panel (PANEL-9)")]
    public void BadPackage_IsRefusedAndNothingIsWritten(string fault, string message)
    {
        var factory = TempDir();
        var package = Factory.Make(factory, "PANEL-9", Passphrase, hmiAuth: true);
        var env = Passphrase;
        switch (fault)
        {
            case "wrong passphrase": env = "not-it"; break;
            case "other key":
                using (var other = ECDsa.Create(ECCurve.NamedCurves.nistP256))
                    package = Mutate(package, "station.key.pem", other.ExportEncryptedPkcs8PrivateKeyPem(Passphrase,
                        new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
                break;
            case "expired":
                using (var key = ECDsa.Create())
                {
                    key.ImportFromEncryptedPem(Member(package, "station.key.pem"), Passphrase);
                    using var old = new CertificateRequest("CN=PANEL-9", key, HashAlgorithmName.SHA256)
                        .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-30), DateTimeOffset.UtcNow.AddDays(-1));
                    package = Mutate(package, "station.cert.pem", old.ExportCertificatePem());
                }
                break;
            case "other chain":
                package = Mutate(package, "ca_chain.pem",
                    Member(Factory.Make(TempDir(), "PANEL-9", Passphrase, false), "ca_chain.pem"));
                break;
            case "missing member": package = Mutate(package, "crl.pem", null); break;
            case "other station token":
                package = Mutate(package, "hmi_auth.json", """{"deviceSerial":"PANEL-X","accountId":7,"deviceKey":"k"}""");
                break;
        }
        var config = TempDir();

        var (code, result) = Import(package, config, env);

        Assert.Equal(2, code);
        Assert.Equal("error", result.GetProperty("status").GetString());
        Assert.StartsWith(message, result.GetProperty("message").GetString());
        Assert.Empty(Directory.GetFileSystemEntries(config));
    }

    [Fact]
    public void AnotherAuthority_IsRefusedOverAnInstalledIdentity_TheSameAuthorityPasses()
    {
        var factory = TempDir();
        var config = TempDir();
        Assert.Equal(0, Import(Factory.Make(factory, "PANEL-5", Passphrase, false), config).Code);
        var installed = File.ReadAllText(Path.Combine(config, "security", "hmi.cert.pem"));

        var (code, result) = Import(Factory.Make(TempDir(), "PANEL-5", Passphrase, false), config);
        Assert.Equal(2, code);
        Assert.Equal("this panel was built for another authority", result.GetProperty("message").GetString());
        Assert.Equal(installed, File.ReadAllText(Path.Combine(config, "security", "hmi.cert.pem")));

        Assert.Equal(0, Import(Factory.Make(factory, "PANEL-5", Passphrase, false), config).Code);
        Assert.NotEqual(installed, File.ReadAllText(Path.Combine(config, "security", "hmi.cert.pem")));
    }
}
