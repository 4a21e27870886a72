/*
 * Downloads an update zip over HTTPS, extracts it into a temp folder named after the version, and
 * checks that it contains an executable with the running program's file name. It then writes a
 * PowerShell script and starts it in a hidden window. The script waits up to 60 seconds for this
 * process to exit, copies the package over the app folder, restarts the program and deletes the
 * temp folder. If any of those steps fails, it shows a message box instead. A true result only
 * means the script was launched, because the copying happens after this process is gone or the
 * wait times out.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;

namespace ObviLix.Services;

public sealed class UpdateService
{
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    public async Task<bool> DownloadAndInstallAsync(string downloadUrl, string latestVersion, CancellationToken cancellationToken = default)
    {

        // Rejects relative addresses and any scheme other than https before anything is written to
        // disk.
        if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("업데이트 다운로드 주소가 올바르지 않습니다.");
        }

        var currentExe = Environment.ProcessPath
            ?? throw new InvalidOperationException("현재 프로그램 경로를 확인할 수 없습니다.");
        // BaseDirectory normally ends with a separator, and trimming it leaves a plain folder path
        // for the script's copy target.
        var appDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var workDirectory = Path.Combine(Path.GetTempPath(), "ObviLixUpdate", SanitizeVersion(latestVersion));
        var zipPath = Path.Combine(workDirectory, "update.zip");
        var extractPath = Path.Combine(workDirectory, "package");
        var scriptPath = Path.Combine(workDirectory, "install-update.ps1");

        // Clears leftovers from an earlier attempt at the same version; without this, the
        // FileMode.CreateNew used for update.zip would throw because the file already exists.
        if (Directory.Exists(workDirectory)) Directory.Delete(workDirectory, recursive: true);
        Directory.CreateDirectory(workDirectory);

        // ResponseHeadersRead lets the body stream straight to the file instead of buffering the
        // whole zip in memory first.
        using (var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(zipPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await source.CopyToAsync(target, cancellationToken);
            }
        }

        // Any download under 10,000 bytes is rejected as not a real package, for example a small
        // error page saved in place of a zip.
        if (new FileInfo(zipPath).Length < 10_000)
        {
            throw new InvalidDataException("업데이트 파일이 정상적이지 않습니다.");
        }

        ZipFile.ExtractToDirectory(zipPath, extractPath, overwriteFiles: true);
        var packageRoot = FindPackageRoot(extractPath);
        var packageExe = Path.GetFileName(currentExe);
        // The package must hold an executable with the running program's file name, because the
        // script copies files over the app folder and then starts the current executable path.
        if (!File.Exists(Path.Combine(packageRoot, packageExe)))
        {
            throw new InvalidDataException("업데이트 파일 안에서 " + packageExe + "을 찾을 수 없습니다.");
        }

        var script = BuildPowerShellScript(Environment.ProcessId, packageRoot, appDirectory, currentExe, workDirectory);
        await File.WriteAllTextAsync(scriptPath, script, new UTF8Encoding(false), cancellationToken);

        // UseShellExecute starts PowerShell as a separate process with a hidden window, so the
        // script keeps running after this process exits.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });

        return true;
    }

    /// <summary>
    /// Checks for the executable at the extract root, then inside a single top-level folder, then
    /// anywhere below it. If none is found, it returns the extract folder, and the caller's
    /// existence check then throws.
    /// </summary>
    private static string FindPackageRoot(string extractPath)
    {
        var exeName = Path.GetFileName(Environment.ProcessPath) ?? "ObviLix.exe";
        if (File.Exists(Path.Combine(extractPath, exeName))) return extractPath;

        var directories = Directory.GetDirectories(extractPath);
        if (directories.Length == 1 && File.Exists(Path.Combine(directories[0], exeName)))
            return directories[0];

        var found = Directory.EnumerateFiles(extractPath, exeName, SearchOption.AllDirectories).FirstOrDefault();
        if (found is not null) return Path.GetDirectoryName(found)!;
        return extractPath;
    }

    private static string BuildPowerShellScript(int processId, string packageRoot, string appDirectory, string currentExe, string workDirectory)
    {
        // Doubles single quotes so each path stays intact inside a PowerShell single-quoted
        // string, e.g. a'b becomes a''b.
        string Q(string value) => value.Replace("'", "''");
        // In this verbatim interpolated string, doubled braces become literal braces and doubled
        // double quotes become one quote. The copy loop skips config.json whenever the target
        // already has one, so the installed config survives the update.
        return $@"$ErrorActionPreference = 'Stop'
$processId = {processId}
$source = '{Q(packageRoot)}'
$target = '{Q(appDirectory)}'
$exe = '{Q(currentExe)}'
$work = '{Q(workDirectory)}'

try {{
    Wait-Process -Id $processId -Timeout 60 -ErrorAction SilentlyContinue
    Start-Sleep -Milliseconds 800

    Get-ChildItem -LiteralPath $source -Force | ForEach-Object {{
        if ($_.Name -ieq 'config.json' -and (Test-Path -LiteralPath (Join-Path $target 'config.json'))) {{
            return
        }}
        Copy-Item -LiteralPath $_.FullName -Destination $target -Recurse -Force
    }}

    Start-Process -FilePath $exe
    Start-Sleep -Seconds 2
    Remove-Item -LiteralPath $work -Recurse -Force -ErrorAction SilentlyContinue
}}
catch {{
    Add-Type -AssemblyName PresentationFramework
    [System.Windows.MessageBox]::Show(""업데이트 설치에 실패했습니다.`n`n$($_.Exception.Message)"", 'RALNOLIO 블로그 글쓰기 업데이트') | Out-Null
}}";
    }

    /// <summary>
    /// A blank version becomes "latest", and each character that is invalid in file names becomes
    /// an underscore, e.g. "1.2/3" gives "1.2_3" on Windows.
    /// </summary>
    private static string SanitizeVersion(string version)
    {
        var value = string.IsNullOrWhiteSpace(version) ? "latest" : version.Trim();
        foreach (var ch in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(ch, '_');
        }
        return value;
    }
}
