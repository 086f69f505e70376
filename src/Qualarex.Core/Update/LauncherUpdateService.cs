/*
 * Keeps the launcher's own files in line with a remote manifest of relative paths, sizes and
 * SHA-256 hashes. CheckAsync downloads and validates the manifest, then compares each listed file
 * in the launcher's directory by existence, length and hash to build the list of files to replace.
 * PrepareAndRunUpdaterAsync takes that list, downloads every file into a fresh temp folder and
 * verifies it, then writes and starts a hidden PowerShell helper that does the actual replacement.
 * The method returns once the helper has written its ready marker. The caller must then let the
 * launcher process exit, since the helper waits at most 90 seconds for that PID before giving up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Qualarex.Core.Update;

/// <summary>
/// Автообновление самого лаунчера.
///
/// Принцип:
/// 1. Качаем манифест с бэкенда (инфо о последней версии).
/// 2. Сравниваем локальные файлы лаунчера хэшами.
/// 3. Если есть отличия — скачиваем в temp.
/// 4. Запускаем внешний updater-скрипт, который ждёт завершения лаунчера,
///    копирует файлы, перезапускает лаунчер.
///
/// Лаунчер не может перезаписать себя, пока работает.
/// </summary>
public class LauncherUpdateService
{
    // URL манифеста обновлений. Бэк отдаёт /update/launcher/ с наборами файлов
    // и хэшами. Каждый файл качается отдельно по пути /files/{path}.
    private const string ManifestUrl = "https://updates.example/update/launcher/";
    private const string LauncherExeName = "Launcher.exe";

    /// <summary>
    /// One static client serves the manifest request and every file download.
    /// </summary>
    internal static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromMinutes(10)  // Файлы могут быть большие
    };

    /// <summary>
    /// Checks against the fixed manifest URL and the directory the launcher runs from; the internal
    /// overload takes both as arguments.
    /// </summary>
    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default) =>
        CheckAsync(ManifestUrl, AppDomain.CurrentDomain.BaseDirectory, ct);

    /// <summary>
    /// Network, parse and validation errors do not escape from here: they end up as CheckSucceeded
    /// false with a message, and only cancellation through ct propagates. A null manifest, such as
    /// a JSON body of null, returns a failed result without an exception.
    /// </summary>
    internal static async Task<UpdateCheckResult> CheckAsync(string manifestUrl, string currentDir, CancellationToken ct)
    {
        var result = new UpdateCheckResult();
        LauncherUpdateDiagnostics.Write("CHECK: starting launcher update check");

        try
        {
            var manifest = await FetchManifestAsync(manifestUrl, ct);
            if (manifest == null)
            {
                result.CheckSucceeded = false;
                result.ErrorMessage = "Не удалось загрузить манифест лаунчера.";
                return result;
            }

            // An empty file list or a blank version is treated as a malformed manifest, not as
            // nothing to update; the throw lands in the catch below and becomes a failed check.
            if (manifest.Files == null || manifest.Files.Count == 0 ||
                string.IsNullOrWhiteSpace(manifest.Version))
                throw new InvalidDataException("Манифест лаунчера пуст или некорректен.");

            // Every entry is validated and duplicate paths are rejected before any local file is
            // read, so a bad manifest produces a failed check rather than a partial list.
            // Comparison ignores case, so 'Lib/A.dll' and 'lib/a.dll' count as the same path.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                ValidateUpdateFile(file);
                if (!seen.Add(file.Path))
                    throw new InvalidDataException("Повторяющийся путь в манифесте: " + file.Path);
            }

            result.CheckSucceeded = true;
            result.ManifestVersion = manifest.Version;

            foreach (var file in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                ValidateUpdateFile(file);

                // Manifest paths use forward slashes. ValidateUpdateFile has already ruled out
                // rooted paths, colons, and '.' or '..' segments, so the combined path stays
                // inside currentDir.
                var localPath = Path.Combine(currentDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(localPath))
                {
                    result.FilesToUpdate.Add(file);
                    continue;
                }

                // Быстрая проверка длины, затем SHA-256. Размер сам по себе не
                // является надёжной проверкой целостности исполняемого файла.
                var localInfo = new FileInfo(localPath);
                // A 1000-byte local file against a manifest size of 1024 is queued without being
                // read; only files of equal length pay for a full hash.
                if (localInfo.Length != file.Size)
                {
                    result.FilesToUpdate.Add(file);
                    continue;
                }

                var localHash = await FileIntegrityVerifier.ComputeSha256Async(localPath);
                // Case is ignored because ValidateUpdateFile only requires 64 hex digits, so the
                // manifest may use either upper or lower case.
                if (!string.Equals(localHash, file.Sha256, StringComparison.OrdinalIgnoreCase))
                    result.FilesToUpdate.Add(file);
            }

            result.HasUpdates = result.FilesToUpdate.Count > 0;
            LauncherUpdateDiagnostics.Write($"CHECK: version={manifest.Version}, changed={result.FilesToUpdate.Count}");
            return result;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller propagates. An OperationCanceledException
            // raised without ct being cancelled, such as an HttpClient timeout, falls through to
            // the general handler and becomes a failed check.
            throw;
        }
        catch (Exception ex)
        {
            result.CheckSucceeded = false;
            result.ErrorMessage = "Ошибка проверки: " + ex.Message;
            LauncherUpdateDiagnostics.Write("CHECK FAILED: " + ex);
            return result;
        }
    }

    /// <summary>
    /// Downloads and verifies the files, then hands them to an external helper. Throws on invalid
    /// input or on any failure before the helper confirms it is running. This method itself writes
    /// nothing into the launcher directory. After a normal return, the launcher should close so the
    /// helper can overwrite the files it holds.
    /// </summary>
    public async Task PrepareAndRunUpdaterAsync(
        IEnumerable<UpdateFile> files,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (files == null) throw new ArgumentNullException(nameof(files));
        // The input is copied once, so the sequence is enumerated a single time and indexes stay
        // stable for progress reports. An empty list returns without creating a temp folder or a
        // helper.
        var fileList = new List<UpdateFile>(files);
        if (fileList.Count == 0) return;
        foreach (var file in fileList) ValidateUpdateFile(file);
        // Applies the same case-insensitive duplicate rule as CheckAsync, because the caller may
        // pass any list.
        if (fileList.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != fileList.Count)
            throw new InvalidDataException("Повторяющиеся пути в обновлении лаунчера.");

        var currentDir = AppDomain.CurrentDomain.BaseDirectory;
        // A new GUID per run keeps staging folders and script names from colliding with those of
        // an earlier or concurrent update.
        var tempDir = Path.Combine(Path.GetTempPath(), "qualarex_launcher_update_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var scriptPath = Path.Combine(Path.GetTempPath(), "qualarex_updater_" + Guid.NewGuid().ToString("N") + ".ps1");
        // The helper creates this file as its first action; its existence is the handshake polled
        // below.
        var readyPath = Path.Combine(tempDir, "helper-ready.txt");
        // The install log goes under the log folder of the game root. The helper's Write-UpdateLog
        // tries this path first and writes to a temp-folder log only when this one fails.
        var logPath = Path.Combine(Qualarex.Core.Game.GamePathResolver.GetGameRoot(), "log", "qualarex_launcher_update.log");
        Process? updaterProcess = null;

        try
        {
            LauncherUpdateDiagnostics.Write($"PREPARE: {fileList.Count} file(s), destination={currentDir}");
            // Each file is fetched from the manifest URL with '/files/' appended, followed by the
            // file's relative path.
            var filesUrl = ManifestUrl.TrimEnd('/') + "/files/";
            for (var index = 0; index < fileList.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var file = fileList[index];
                var tempPath = Path.Combine(tempDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                // Creates subfolders for nested paths such as 'lib/x/a.dll'. GetDirectoryName
                // cannot return null here because tempPath always lies under tempDir.
                Directory.CreateDirectory(Path.GetDirectoryName(tempPath)!);
                LauncherUpdateDiagnostics.Write($"DOWNLOAD: {index + 1}/{fileList.Count} {file.Path}");
                await DownloadFileAsync(filesUrl, file.Path, tempPath, progress,
                    index + 1, fileList.Count, ct);

                progress?.Report(new UpdateProgress
                {
                    FileIndex = index + 1,
                    TotalFiles = fileList.Count,
                    CurrentFile = file.Path,
                    Phase = "Проверка хэша"
                });

                // Any size or hash mismatch throws and aborts the whole update before the helper
                // script is written or started.
                await VerifyDownloadAsync(file, tempPath);
                LauncherUpdateDiagnostics.Write($"DOWNLOAD VERIFIED: {file.Path}, bytes={file.Size}");
            }

            // The helper polls this PID to learn when the running launcher has exited and its
            // files can be overwritten.
            var launcherPid = Process.GetCurrentProcess().Id;
            // The script begins with data lines. Every interpolated path goes through
            // ToPowerShellLiteral, so quotes in folder names cannot end a string early, and the
            // file list becomes a PowerShell array of hashtables.
            var builder = new StringBuilder();
            builder.AppendLine("$ErrorActionPreference = 'Stop'");
            builder.AppendLine("$source = " + ToPowerShellLiteral(tempDir));
            builder.AppendLine("$destination = " + ToPowerShellLiteral(currentDir));
            builder.AppendLine("$log = " + ToPowerShellLiteral(logPath));
            builder.AppendLine("$ready = " + ToPowerShellLiteral(readyPath));
            builder.AppendLine("$pidToWait = " + launcherPid);
            builder.AppendLine("$launcher = " + ToPowerShellLiteral(Path.Combine(currentDir, LauncherExeName)));
            // Backups of replaced files sit inside the staging folder, and the failure message
            // shows this folder to the user.
            builder.AppendLine("$backup = Join-Path $source '_backup'");
            builder.AppendLine("$fallbackLog = Join-Path ([IO.Path]::GetTempPath()) 'Qualarex\\qualarex_launcher_update.log'");
            builder.AppendLine("$installed = New-Object System.Collections.ArrayList");
            builder.AppendLine("$launcherExited = $false");
            builder.AppendLine("$entries = @(");
            foreach (var file in fileList)
            {
                // Paths switch to the platform separator, and hashes go uppercase to match the
                // hyphen-free uppercase hex that Get-PortableSha256 returns. Size is formatted
                // with the invariant culture so no locale-specific formatting reaches the script.
                builder.AppendLine(
                    "    @{ Path = " + ToPowerShellLiteral(file.Path.Replace('/', Path.DirectorySeparatorChar)) +
                    "; Hash = " + ToPowerShellLiteral(file.Sha256.ToUpperInvariant()) +
                    "; Size = " + file.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + " }");
            }
            builder.AppendLine(")");
            // The helper writes the ready marker, waits up to 90 seconds for the launcher PID to
            // disappear, then re-checks the size and hash of every staged file before touching the
            // install. Each target is backed up if present and recorded in $installed before
            // copying. It is then copied with up to 12 attempts two seconds apart and re-hashed in
            // place. Finally the helper starts the new launcher and fails if that process exits
            // within two seconds. Any failure rolls back the recorded files in reverse order and
            // restarts the old launcher only when every rollback succeeded.
            builder.AppendLine(@"
function Write-UpdateLog([string] $message) {
    $line = '[' + (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '] ' + $message
    foreach ($target in @($log, $fallbackLog)) {
        try {
            $directory = Split-Path -Parent $target
            if (-not (Test-Path -LiteralPath $directory -PathType Container)) {
                New-Item -ItemType Directory -Force -Path $directory -ErrorAction Stop | Out-Null
            }
            Add-Content -LiteralPath $target -Value $line -Encoding UTF8 -ErrorAction Stop
            break # Fallback is used only when the game log is unavailable.
        } catch { }
    }
}
# Portable SHA-256; Windows PowerShell 2.0+ (no Get-FileHash dependency).
# Stream hashing avoids loading the entire Launcher.exe into RAM.
function Get-PortableSha256([string] $filePath) {
    $stream = $null
    $sha = $null
    try {
        $stream = [System.IO.File]::OpenRead($filePath)
        try {
            $sha = New-Object System.Security.Cryptography.SHA256CryptoServiceProvider -ErrorAction Stop
        } catch {
            # On a machine using an older .NET CLR, SHA256.Create is available.
            $sha = [System.Security.Cryptography.SHA256]::Create()
        }
        if ($null -eq $sha) { throw 'SHA-256 is unavailable in this .NET runtime.' }
        $digest = $sha.ComputeHash($stream)
        return ([System.BitConverter]::ToString($digest)).Replace('-', '')
    } finally {
        if ($null -ne $sha) { $sha.Dispose() }
        if ($null -ne $stream) { $stream.Dispose() }
    }
}
function Show-UpdateFailure([string] $message) {
    try {
        Add-Type -AssemblyName System.Windows.Forms -ErrorAction Stop
        [void][System.Windows.Forms.MessageBox]::Show(
            $message, 'Elrinex — ошибка обновления',
            [System.Windows.Forms.MessageBoxButtons]::OK,
            [System.Windows.Forms.MessageBoxIcon]::Error)
    } catch { }
}
try {
    Write-UpdateLog ('HELPER STARTED: pid=' + $PID + '; waiting for launcher pid=' + $pidToWait)
    # A handshake: main launcher will NOT exit unless this script has started correctly.
    Set-Content -LiteralPath $ready -Value 'READY' -Encoding ASCII -ErrorAction Stop

    $waitDeadline = (Get-Date).AddSeconds(90)
    while (Get-Process -Id $pidToWait -ErrorAction SilentlyContinue) {
        if ((Get-Date) -ge $waitDeadline) { throw 'Launcher did not exit within 90 seconds.' }
        Start-Sleep -Milliseconds 400
    }
    $launcherExited = $true
    Write-UpdateLog 'Original launcher exited; starting file replacement.'
    # Validate the ENTIRE staged update before changing the first installed file.
    # The UI did this at download time; verify again after shutdown.
    foreach ($entry in $entries) {
        $src = Join-Path $source $entry.Path
        if (-not (Test-Path -LiteralPath $src -PathType Leaf)) {
            throw ('Downloaded file is missing: ' + $entry.Path)
        }
        $sourceInfo = Get-Item -LiteralPath $src -ErrorAction Stop
        if ($sourceInfo.Length -ne $entry.Size) {
            throw ('Downloaded file size mismatch: ' + $entry.Path)
        }
        if ((Get-PortableSha256 $src) -ne $entry.Hash) {
            throw ('Downloaded file hash mismatch: ' + $entry.Path)
        }
    }
    Write-UpdateLog ('PREFLIGHT VERIFIED: ' + $entries.Count + ' file(s)')
    New-Item -ItemType Directory -Force -Path $backup -ErrorAction Stop | Out-Null

    foreach ($entry in $entries) {
        $src = Join-Path $source $entry.Path
        $dst = Join-Path $destination $entry.Path
        $bak = Join-Path $backup $entry.Path
        $existed = Test-Path -LiteralPath $dst -PathType Leaf
        if ($existed) {
            New-Item -ItemType Directory -Force -Path (Split-Path -Parent $bak) -ErrorAction Stop | Out-Null
            Copy-Item -LiteralPath $dst -Destination $bak -Force -ErrorAction Stop
        }
        # Mark BEFORE the first copy, so even a partial write can be rolled back.
        [void]$installed.Add(@{ Path = $dst; Backup = $bak; Existed = $existed })
        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $dst) -ErrorAction Stop | Out-Null

        $copied = $false
        for ($attempt = 1; $attempt -le 12; $attempt++) {
            try {
                Copy-Item -LiteralPath $src -Destination $dst -Force -ErrorAction Stop
                if ((Get-PortableSha256 $dst) -ne $entry.Hash) {
                    throw 'Hash verification failed after install.'
                }
                $copied = $true
                break
            } catch {
                Write-UpdateLog ('COPY RETRY ' + $attempt + ' file=' + $entry.Path + '; ' + $_.Exception.Message)
                if ($attempt -eq 12) { throw }
                Start-Sleep -Seconds 2
            }
        }
        if (-not $copied) { throw ('Unable to install file ' + $entry.Path) }
        Write-UpdateLog ('INSTALLED: ' + $entry.Path)
    }

    if (-not (Test-Path -LiteralPath $launcher -PathType Leaf)) {
        throw ('Updated launcher executable not found: ' + $launcher)
    }
    $newProcess = Start-Process -FilePath $launcher -WorkingDirectory $destination -PassThru -ErrorAction Stop
    Start-Sleep -Seconds 2
    if ($newProcess.HasExited) {
        throw ('Updated launcher exited immediately. ExitCode=' + $newProcess.ExitCode)
    }
    Write-UpdateLog ('SUCCESS: updated launcher started; pid=' + $newProcess.Id)
    exit 0
} catch {
    $reason = $_.Exception.Message
    Write-UpdateLog ('UPDATE FAILED: ' + $reason)
    $rollbackFailed = $false
    for ($i = $installed.Count - 1; $i -ge 0; $i--) {
        $item = $installed[$i]
        try {
            if ($item.Existed) {
                Copy-Item -LiteralPath $item.Backup -Destination $item.Path -Force -ErrorAction Stop
            } elseif (Test-Path -LiteralPath $item.Path -PathType Leaf) {
                Remove-Item -LiteralPath $item.Path -Force -ErrorAction Stop
            }
            Write-UpdateLog ('ROLLED BACK: ' + $item.Path)
        } catch {
            $rollbackFailed = $true
            Write-UpdateLog ('ROLLBACK FAILED: ' + $item.Path + '; ' + $_.Exception.Message)
        }
    }
    if ($launcherExited -and (Test-Path -LiteralPath $launcher -PathType Leaf) -and -not $rollbackFailed) {
        try {
            Start-Process -FilePath $launcher -WorkingDirectory $destination -ErrorAction Stop | Out-Null
            Write-UpdateLog 'Previous launcher restarted after failure.'
        } catch {
            Write-UpdateLog ('Cannot restart previous launcher: ' + $_.Exception.Message)
        }
    }
    if ($launcherExited) {
        Show-UpdateFailure ('Не удалось установить обновление лаунчера.' + [Environment]::NewLine +
            $reason + [Environment]::NewLine + [Environment]::NewLine +
            'Журнал: ' + $log + [Environment]::NewLine +
            'Резервная папка: ' + $backup)
    }
    exit 1
}
");

            // The UTF-8 byte order mark is needed because Windows PowerShell reads BOM-less
            // scripts in the system ANSI code page, which would garble the Cyrillic messages in
            // the script.
            File.WriteAllText(scriptPath, builder.ToString(), new UTF8Encoding(true));
            LauncherUpdateDiagnostics.Write("HELPER: UTF-8 BOM script written: " + scriptPath);

            // Points at Windows PowerShell by its absolute path under the system folder and shows
            // no console window.
            var startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = currentDir
            };
            // ArgumentList quotes each item, so a script path containing spaces arrives intact.
            // -ExecutionPolicy Bypass applies to this process only, letting the generated script
            // run under a restrictive machine policy.
            startInfo.ArgumentList.Add("-NoProfile");
            startInfo.ArgumentList.Add("-NonInteractive");
            startInfo.ArgumentList.Add("-ExecutionPolicy");
            startInfo.ArgumentList.Add("Bypass");
            startInfo.ArgumentList.Add("-File");
            startInfo.ArgumentList.Add(scriptPath);

            updaterProcess = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Не удалось запустить внешний процесс обновления.");
            LauncherUpdateDiagnostics.Write($"HELPER PROCESS: pid={updaterProcess.Id}, waiting for READY marker.");

            // Polls every 150 ms for up to 15 seconds. A helper that exits before writing the
            // marker, for example because the ready file cannot be created, is reported with its
            // exit code instead of waiting out the timeout.
            var watch = Stopwatch.StartNew();
            while (!File.Exists(readyPath) && watch.Elapsed < TimeSpan.FromSeconds(15))
            {
                ct.ThrowIfCancellationRequested();
                if (updaterProcess.HasExited)
                    throw new InvalidOperationException($"Установщик завершился до запуска. ExitCode={updaterProcess.ExitCode}.");
                await Task.Delay(150, ct);
            }

            if (!File.Exists(readyPath))
                throw new TimeoutException("Установщик не подтвердил запуск в течение 15 секунд.");
            // The marker alone is not enough: a helper that wrote it and then exited would never
            // replace files, so an already exited process also counts as failure.
            if (updaterProcess.HasExited)
                throw new InvalidOperationException($"Установщик завершился сразу после подтверждения запуска. ExitCode={updaterProcess.ExitCode}.");
            LauncherUpdateDiagnostics.Write("HELPER READY: safe to close launcher; install log=" + logPath);
        }
        catch (Exception ex)
        {
            LauncherUpdateDiagnostics.Write("PREPARE FAILED: " + ex);
            // On any failure the helper is killed if still running, so it cannot replace files
            // later when the launcher exits for some other reason. The original exception is then
            // rethrown.
            if (updaterProcess != null)
            {
                try { if (!updaterProcess.HasExited) updaterProcess.Kill(entireProcessTree: true); } catch { }
            }
            throw;
        }
        finally
        {
            // Only the Process handle is released; a helper that confirmed readiness keeps running
            // after this method returns.
            updaterProcess?.Dispose();
        }
    }

    /// <summary>
    /// Throws InvalidDataException for any of these: a null entry; an empty or rooted path; a path
    /// containing a backslash, a colon or invalid path characters; an empty, '.' or '..' segment; a
    /// size of zero or less; or a hash that is not exactly 64 hex digits. Examples: 'lib/a.dll'
    /// passes, 'a//b.dll' fails on its empty segment, '../a.dll' fails, and 'C:a.dll' fails on the
    /// colon.
    /// </summary>
    internal static void ValidateUpdateFile(UpdateFile file)
    {
        if (file == null ||
            string.IsNullOrWhiteSpace(file.Path) ||
            Path.IsPathRooted(file.Path) ||
            file.Path.Contains('\\') ||
            file.Path.Contains(':') ||
            file.Path.Split('/').Any(part => part == ".." || part == "." || part.Length == 0) ||
            file.Path.IndexOfAny(Path.GetInvalidPathChars()) >= 0 ||
            file.Size <= 0 ||
            string.IsNullOrWhiteSpace(file.Sha256) ||
            file.Sha256.Length != 64 ||
            !file.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("Недопустимый путь или SHA-256 в манифесте обновления.");
        }
    }

    /// <summary>
    /// Length is checked first, so a truncated download fails without being hashed; the hash
    /// comparison ignores case.
    /// </summary>
    internal static async Task VerifyDownloadAsync(UpdateFile file, string path)
    {
        var downloadedInfo = new FileInfo(path);
        if (downloadedInfo.Length != file.Size)
            throw new InvalidDataException("Размер файла " + file.Path + " не совпадает с манифестом.");

        var hash = await FileIntegrityVerifier.ComputeSha256Async(path);
        if (!string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("SHA-256 не совпадает для " + file.Path + ".");
    }

    /// <summary>
    /// Wraps the value in single quotes and doubles every single-quote character, so PowerShell
    /// reads it verbatim with no variable expansion. Example: a folder named it's becomes 'it''s'.
    /// </summary>
    internal static string ToPowerShellLiteral(string value)
    {
        // PowerShell treats typographic single quotes as quote characters too.
        var escaped = new StringBuilder(value.Length + 2);
        foreach (var ch in value)
        {
            if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
                escaped.Append(ch);
            escaped.Append(ch);
        }
        return "'" + escaped + "'";
    }

    /// <summary>
    /// Non-success status codes and malformed JSON throw, and CheckAsync turns both into a failed
    /// result. Property names match case-insensitively in addition to the JsonPropertyName
    /// attributes.
    /// </summary>
    private static async Task<UpdateManifest?> FetchManifestAsync(string manifestUrl, CancellationToken ct)
    {
        // Cache-buster timestamp — не кэшируем по старости
        var url = manifestUrl.TrimEnd('/') + "/?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var response = await _http.GetAsync(url, ct);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(ct);
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<UpdateManifest>(json, options);
    }

    internal static async Task DownloadFileAsync(
        string baseUrl, string relativePath, string destination,
        IProgress<UpdateProgress>? progress, int fileIndex, int totalFiles,
        CancellationToken ct)
    {
        // The manifest's forward-slash path is appended directly, so nested files map to nested
        // URL segments.
        var url = baseUrl.TrimEnd('/') + "/" + relativePath;
        // ResponseHeadersRead lets the body stream to disk in 80 KB chunks instead of being
        // buffered whole in memory.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // When the server sends no Content-Length, total is -1 and UpdateProgress.FilePercent
        // stays 0 for the whole file.
        var total = response.Content.Headers.ContentLength ?? -1L;
        var downloaded = 0L;

        using var source = await response.Content.ReadAsStreamAsync(ct);
        // FileMode.Create truncates any earlier partial file at this path; the caller checks size
        // and hash after this method returns.
        using var target = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

        var buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            await target.WriteAsync(buffer, 0, read, ct);
            downloaded += read;
            // Reports once per chunk read; a 1 MB file produces at least 13 reports, since each
            // read returns at most 81920 bytes.
            progress?.Report(new UpdateProgress
            {
                FileIndex = fileIndex,
                TotalFiles = totalFiles,
                CurrentFile = relativePath,
                BytesDownloaded = downloaded,
                BytesTotal = total,
                Phase = "Скачивание"
            });
        }
    }
}

/// <summary>
/// Outcome of CheckAsync. When CheckSucceeded is false, ErrorMessage says why; otherwise HasUpdates
/// is true exactly when FilesToUpdate has entries. ManifestVersion is set only after the manifest
/// passes validation.
/// </summary>
public class UpdateCheckResult
{
    public bool CheckSucceeded { get; set; }
    public bool HasUpdates { get; set; }
    public string? ErrorMessage { get; set; }
    public string ManifestVersion { get; set; } = "";
    public List<UpdateFile> FilesToUpdate { get; set; } = new();
}

/// <summary>
/// One manifest entry: a forward-slash path relative to the launcher folder, the expected SHA-256
/// in hex, and the size in bytes; ValidateUpdateFile defines the accepted values.
/// </summary>
public class UpdateFile
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("size")] public long Size { get; set; }
}

/// <summary>
/// JSON shape of the manifest body; CheckAsync requires a non-blank Version and at least one file.
/// </summary>
public class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("published")] public DateTime Published { get; set; }
    [JsonPropertyName("baseUrl")] public string BaseUrl { get; set; } = "";
    [JsonPropertyName("files")] public List<UpdateFile> Files { get; set; } = new();
}

public class UpdateProgress
{
    public int FileIndex { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentFile { get; set; } = "";
    public long BytesDownloaded { get; set; }
    public long BytesTotal { get; set; }
    public string Phase { get; set; } = "";

    /// <summary>
    /// Zero when the size is unknown (BytesTotal of -1) and in hash-check reports, which carry no
    /// byte counts.
    /// </summary>
    public double FilePercent => BytesTotal > 0 ? (double)BytesDownloaded / BytesTotal * 100 : 0;
    /// <summary>
    /// Counts finished files plus the fraction of the current one: file 2 of 4 at 50 % gives (1 +
    /// 0.5) / 4 * 100 = 37.5.
    /// </summary>
    public double TotalPercent => TotalFiles > 0 ? (FileIndex - 1 + FilePercent / 100) / TotalFiles * 100 : 0;
}
