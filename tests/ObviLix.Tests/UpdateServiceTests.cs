/*
 * Checks that UpdateService.DownloadAndInstallAsync refuses an update before installing it: for an
 * address that isn't HTTPS, for a download that is too small, and for a zip that lacks the running
 * program's file. The download tests get their bytes from TestSupport.ServeOverHttps, which serves
 * the same body for any path over a certificate trusted for 127.0.0.1.
 */
using System.IO.Compression;
using ObviLix.Services;

namespace ObviLix.Tests;

public sealed class UpdateServiceTests
{
    private readonly UpdateService _service = new();

    [Fact]
    public async Task RefusesANonHttpsAddress()
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.DownloadAndInstallAsync("file:///tmp/update.zip", "1.0.1"));

        // Nothing listens on this free port, so the InvalidOperationException has to come from the
        // address check and not from a failed connection.
        var plainHttp = $"http://127.0.0.1:{TestSupport.FreePort()}/update.zip";
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.DownloadAndInstallAsync(plainHttp, "1.0.1"));
    }

    [Fact]
    public async Task RefusesATooSmallDownload()
    {
        // 500 bytes is below the size the service accepts, so it gives up before opening the
        // archive.
        using var listener = TestSupport.ServeOverHttps(new byte[500], out var url);

        await Assert.ThrowsAsync<InvalidDataException>(() => _service.DownloadAndInstallAsync(url + "update.zip", "1.0.2"));
    }

    [Fact]
    public async Task RefusesAPackageWithoutTheProgram()
    {
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            // Random bytes stored with no compression keep the archive large, so it is refused for
            // lacking the program and not for its size.
            using var entry = archive.CreateEntry("app/data.bin", CompressionLevel.NoCompression).Open();
            entry.Write(Random.Shared.GetItems<byte>(Enumerable.Range(0, 256).Select(b => (byte)b).ToArray(), 20_000));
        }
        using var listener = TestSupport.ServeOverHttps(zip.ToArray(), out var url);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => _service.DownloadAndInstallAsync(url + "update.zip", "1.0.3"));
        // The error names the file name of the running executable, which is the entry the service
        // looked for in the package.
        Assert.Contains(Path.GetFileName(Environment.ProcessPath!), error.Message);
    }
}
