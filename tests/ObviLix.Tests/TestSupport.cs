using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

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
    /// Answers every request with the same bytes until the listener stops.
    /// </summary>
    internal static async Task ServeAsync(HttpListener listener, byte[] body)
    {
        try
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }
        catch (HttpListenerException) { }
        catch (ObjectDisposedException) { }
    }
}
