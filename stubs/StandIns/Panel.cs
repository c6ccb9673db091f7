// Stand-in for a remote WhiskerHMI panel's ARENA server (a plain server, not a panel): takes
// REGISTER from role REMOTE_HMI, answers READ of DI/DQ/AI/AQ from an image set at start and
// ALERT_HISTORY with the bytes of a file. With a factory folder it speaks TLS: it presents that
// folder's server certificate and requires a client certificate that chains to its CA.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace StandIns;

public sealed class Panel : TcpStandIn
{
    private readonly bool[][] _bits = [new bool[4096], new bool[4096]];   // DI, DQ
    private readonly int[][] _words = [new int[2048], new int[2048]];     // AI, AQ
    private readonly string? _alertFile;
    private readonly X509Certificate2? _serverCert;
    private readonly X509Certificate2Collection _anchors = [];

    /// <summary>Image entries as area:index=value, e.g. "di:9=1", "ai:3=1234".</summary>
    public Panel(string ip, int port, IEnumerable<string> image, string? tlsDir = null, string? alertFile = null)
        : base(ip, port)
    {
        foreach (var entry in image)
        {
            var area = entry[..2].ToLowerInvariant();
            int index = int.Parse(entry[3..entry.IndexOf('=')]);
            int value = int.Parse(entry[(entry.IndexOf('=') + 1)..]);
            switch (area)
            {
                case "di": _bits[0][index] = value != 0; break;
                case "dq": _bits[1][index] = value != 0; break;
                case "ai": _words[0][index] = value; break;
                case "aq": _words[1][index] = value; break;
                default: throw new ArgumentException($"unknown area in {entry}");
            }
        }
        _alertFile = alertFile;
        if (tlsDir is null) return;
        using var pem = X509Certificate2.CreateFromPemFile(
            Path.Combine(tlsDir, "server.cert.pem"), Path.Combine(tlsDir, "server.key.pem"));
        _serverCert = X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pfx), null);
        _anchors.ImportFromPemFile(Path.Combine(tlsDir, "ca_chain.pem"));
    }

    protected override void Serve(Stream stream)
    {
        if (_serverCert is not null)
        {
            var ssl = new SslStream(stream, false, (_, cert, _, _) => ChainsToCa(cert));
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = _serverCert,
                ClientCertificateRequired = true,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });
            stream = ssl;
        }

        var register = ReadExact(stream, 11);
        // Only a REMOTE_HMI (role 1) registration is served; anything else ends the link.
        if (register[0] != 0x30 || BitConverter.ToUInt16(register, 1) != 1) return;
        register[0] = 0x31;
        stream.Write(register);

        while (true)
        {
            var header = ReadExact(stream, 11);
            ushort area = BitConverter.ToUInt16(header, 1);
            int offset = BitConverter.ToInt32(header, 3), count = BitConverter.ToInt32(header, 7);
            byte[] payload;
            if (header[0] == 0x01 && area <= 3)
            {
                header[0] = 0x02;
                payload = area is 0 or 1
                    ? _bits[area].Skip(offset).Take(count).Select(b => b ? (byte)1 : (byte)0).ToArray()
                    : _words[area - 2].Skip(offset).Take(count).SelectMany(BitConverter.GetBytes).ToArray();
            }
            else if (header[0] == 0x20)
            {
                header[0] = 0x21;
                payload = _alertFile is null ? [] : File.ReadAllBytes(_alertFile);
                BitConverter.GetBytes(payload.Length).CopyTo(header, 7);
            }
            else return;
            stream.Write([.. header, .. payload]);
        }
    }

    private bool ChainsToCa(X509Certificate? certificate)
    {
        if (certificate is null) return false;
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.AddRange(_anchors);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(new X509Certificate2(certificate));
    }
}
