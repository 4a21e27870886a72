using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObviLix.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Points the user folders and the temp folder at a fresh directory before any test runs, so
    /// the services never write into the real ones.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        var home = Directory.CreateTempSubdirectory("obvilix-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath gives an empty path, the working folder, for a folder that does not exist.
        foreach (var (variable, folder) in new[] { ("XDG_DATA_HOME", "data"), ("TMPDIR", "tmp") })
            Environment.SetEnvironmentVariable(variable, Directory.CreateDirectory(Path.Combine(home, folder)).FullName);
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// An HttpListener on a free loopback port; Url ends with a slash.
    /// </summary>
    internal static HttpListener StartListener(out string url)
    {
        url = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Answers every request over HTTPS with the same bytes until the listener stops. Url ends with
    /// a slash; the certificate is trusted for 127.0.0.1 in the test user's root store.
    /// </summary>
    internal static TcpListener ServeOverHttps(byte[] body, out string url)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        url = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    using var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(Certificate.Value);
                    _ = await tls.ReadAsync(new byte[8192]);
                    await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                    await tls.WriteAsync(body);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        });
        return listener;
    }

    private static readonly Lazy<X509Certificate2> Certificate = new(() =>
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    });
}
