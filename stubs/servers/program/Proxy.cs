// Stands in for the internet between the app and its services: an HTTP proxy on 127.0.0.1 that
// answers "CONNECT host:443" with TLS under a certificate it makes for that host (signed by a local
// certificate authority the system trusts), and plain http requests; each request goes by its host
// to the local stand-in that serves it, or is answered 502.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Lucent.Stubs.Servers;

/// <summary>A local certificate authority, made once and kept in <see cref="Folder"/>, and the
/// certificates it makes for each host.</summary>
public sealed class CertificateAuthority
{
    /// <summary>Where the authority is kept: ca.pfx (with its key) and ca.crt (what the trust store takes).</summary>
    public const string Folder = "/usr/local/share/lucent-stand-ins";

    readonly X509Certificate2 _ca;
    readonly Dictionary<string, X509Certificate2> _hosts = [];

    public CertificateAuthority()
    {
        var pfx = Path.Combine(Folder, "ca.pfx");
        if (!File.Exists(pfx))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=Lucent stand-in authority", key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx));
            File.WriteAllText(Path.Combine(Folder, "ca.crt"), made.ExportCertificatePem());
        }
        _ca = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }

    /// <summary>The certificate for one host, made the first time it is asked for.</summary>
    public X509Certificate2 For(string host)
    {
        lock (_hosts)
        {
            if (_hosts.TryGetValue(host, out var made)) return made;
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(host);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var signed = request.Create(_ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(12));
            // Through PKCS#12 so the key stays with the certificate wherever TLS looks for it.
            made = X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
            return _hosts[host] = made;
        }
    }
}

/// <summary>The proxy. <paramref name="route"/> gives, for a host and path, the local port of the
/// stand-in and the path to ask it for, or null for a host nothing stands in for.</summary>
public sealed class Proxy(CertificateAuthority authority, Func<string, string, (int Port, string Path)?> route) : IDisposable
{
    TcpListener _listener = null!;

    public Uri Address => new($"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}");

    public void Start(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => ServeAsync(client));
            }
        });
    }

    async Task ServeAsync(TcpClient client)
    {
        using (client)
            try
            {
                Stream stream = client.GetStream();
                var head = await HeadAsync(stream);
                var first = head[..head.IndexOf("\r\n", StringComparison.Ordinal)].Split(' ');
                string host, target;
                if (first[0] == "CONNECT")
                {
                    host = first[1].Split(':')[0];
                    await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
                    var tls = new SslStream(stream);
                    await tls.AuthenticateAsServerAsync(authority.For(host));
                    stream = tls;
                    head = await HeadAsync(stream);
                    first = head[..head.IndexOf("\r\n", StringComparison.Ordinal)].Split(' ');
                    target = first[1];
                }
                else
                {
                    var address = new Uri(first[1]);
                    host = address.Host;
                    target = address.PathAndQuery;
                }
                int query = target.IndexOf('?');
                var to = route(host.ToLowerInvariant(), query < 0 ? target : target[..query]);
                if (to is null)
                {
                    await LocalHttpServer.AnswerAsync(stream, 502, "text/plain", $"Nothing stands in for {host}.");
                    return;
                }
                Console.Error.WriteLine($"{first[0]} {host}{target}");

                // The request goes on with the stand-in's path, then the two sides are joined
                // until the stand-in closes its end.
                using var upstream = new TcpClient();
                await upstream.ConnectAsync(IPAddress.Loopback, to.Value.Port);
                var next = upstream.GetStream();
                var line = $"{first[0]} {to.Value.Path}{(query < 0 ? "" : target[query..])} {first[2]}";
                await next.WriteAsync(Encoding.ASCII.GetBytes(line + head[head.IndexOf("\r\n", StringComparison.Ordinal)..]));
                _ = stream.CopyToAsync(next).ContinueWith(_ => { });
                await next.CopyToAsync(stream);
                await stream.FlushAsync();
                if (stream is SslStream ended) await ended.ShutdownAsync();
            }
            catch (Exception) { }
    }

    /// <summary>The request line and headers, up to the empty line.</summary>
    static async Task<string> HeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one) == 0) throw new EndOfStreamException();
            head.Append((char)one[0]);
        }
        return head.ToString();
    }

    public void Dispose() => _listener.Stop();
}
