/*
 * Checks for and installs game client updates. It reuses the manifest check, file validation,
 * download, verification and shared HttpClient from LauncherUpdateService, but targets the game
 * root from GamePathResolver. UpdateAsync validates every entry before it downloads anything. It
 * then handles one file at a time: download into a private temp folder, check the download, and
 * move it over the game's copy. A failure part-way therefore leaves the earlier files installed,
 * and the temp folder is removed either way. FetchChangelogAsync is independent of the other two
 * methods and turns failures into null.
 */
using Qualarex.Core.Game;

namespace Qualarex.Core.Update;

/// <summary>
/// Обновление игрового клиента: тот же сервер и тот же формат манифеста, что и у
/// <see cref="LauncherUpdateService"/>, но файлы сверяются с папкой игры и ставятся
/// в неё сразу, после проверки размера и SHA-256.
/// </summary>
public class ElrivioUpdateService
{
    private const string ManifestUrl = "https://updates.example/update/client/";
    private const string ChangelogUrl = "https://updates.example/update/changelog.txt";

    /// <summary>
    /// The manifest is compared against the game folder rather than the launcher folder; the result
    /// is returned as is for the caller to pass its files to UpdateAsync.
    /// </summary>
    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default) =>
        LauncherUpdateService.CheckAsync(ManifestUrl, GamePathResolver.GetGameRoot(), ct);

    public async Task UpdateAsync(
        IEnumerable<UpdateFile> files,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The sequence is materialised once, so it is enumerated a single time and Count and
        // indexing are available. The validation loop covers all entries before the download loop
        // starts, so one bad entry aborts the run with nothing written.
        var fileList = files.ToList();
        foreach (var file in fileList) LauncherUpdateService.ValidateUpdateFile(file);

        var gameRoot = GamePathResolver.GetGameRoot();
        // The GUID suffix gives each run its own folder, so parallel or leftover runs never share
        // temp files.
        var tempDir = Path.Combine(Path.GetTempPath(), "qualarex_client_update_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            for (var index = 0; index < fileList.Count; index++)
            {
                ct.ThrowIfCancellationRequested();
                var file = fileList[index];
                // Temp files are named by loop index, not by manifest path, so nested paths need
                // no subfolders here and two entries can never collide; the third file is stored
                // as "2".
                var tempPath = Path.Combine(tempDir, index.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // The 1-based index and the total are passed along so download progress can read
                // as "file 3 of 10".
                await LauncherUpdateService.DownloadFileAsync(ManifestUrl + "files/", file.Path, tempPath,
                    progress, index + 1, fileList.Count, ct);

                // The install phase is reported only after the download has finished, and before
                // verification and the move.
                progress?.Report(new UpdateProgress
                {
                    FileIndex = index + 1,
                    TotalFiles = fileList.Count,
                    CurrentFile = file.Path,
                    Phase = "Установка"
                });
                // If verification throws, the loop ends here: this file is not moved, files before
                // it stay installed, and the finally block removes the temp folder.
                await LauncherUpdateService.VerifyDownloadAsync(file, tempPath);

                // Manifest paths use forward slashes and are converted to the platform separator,
                // e.g. "data/a.bin" becomes gameRoot\data\a.bin on Windows.
                var target = Path.Combine(gameRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
                // GetDirectoryName cannot be null here, because target is always combined under
                // gameRoot.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // With overwrite set, an existing game file is replaced; the next loop pass then
                // reuses a fresh temp name.
                File.Move(tempPath, target, overwrite: true);
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the exception from the loop or turn
            // a finished update into a failure.
            try { Directory.Delete(tempDir, recursive: true); } catch (Exception) { }
        }
    }

    public async Task<string?> FetchChangelogAsync(CancellationToken ct = default)
    {
        // A non-success status or any exception gives null, except when the token is cancelled:
        // the filter lets that exception propagate to the caller.
        try
        {
            using var response = await LauncherUpdateService._http.GetAsync(ChangelogUrl, ct);
            if (!response.IsSuccessStatusCode) return null;
            return await response.Content.ReadAsStringAsync(ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
