/*
 * Runs the launcher main window's actions: it keeps the player list and status widgets filled from
 * background services, runs the launcher self-update and game-file update flows, starts the game,
 * and opens pages and child dialogs. Each network result is awaited and then applied inside a
 * Dispatcher.UIThread.InvokeAsync callback. Those callbacks check panel visibility again, because
 * the user may have switched views during the await. The update panel and the player list share
 * state: ShowUpdatePanel cancels an in-flight player refresh through _onlinePlayersCts, and
 * HideUpdatePanel starts a new one. RunCheckAsync stores its result in _lastCheck, and
 * UpdateButton_Click reads it, so a check must run before an install.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Qualarex.Core;
using Qualarex.Core.Discord;
using Qualarex.Core.ServerStats;
using Qualarex.Core.Update;
using Avalonia.Threading;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;

namespace Qualarex.Launcher
{
    using Qualarex.Core.Models;

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the player table from one snapshot fetch. Each call cancels the previous fetch
        /// and owns a fresh token source, so only the newest call writes rows. An older call that
        /// finishes late sees its own token cancelled and leaves the UI alone.
        /// </summary>
        private async Task RefreshOnlinePlayersAsync()
        {
            // Nothing is fetched while the list is hidden or covered by the update panel;
            // HideUpdatePanel calls this method again when the panel closes.
            if (!OnlinePlayersPanel.IsVisible || UpdatePanel.IsVisible)
                return;

            // Cancelling before replacing the field stops the earlier fetch, so two overlapping
            // refreshes cannot both clear and fill the rows.
            _onlinePlayersCts?.Cancel();
            var cts = new CancellationTokenSource();
            _onlinePlayersCts = cts;

            // The loading text appears only on the first fill, so a later refresh keeps the old
            // rows on screen until new data replaces them.
            if (OnlinePlayersRows.Children.Count == 0)
                ShowOnlinePlayersMessage("Загрузка игроков...");

            try
            {
                var snapshot = await _onlinePlayersService.GetAsync(cts.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked again on the UI thread because, during the await, ShowUpdatePanel
                    // may have cancelled this token or a newer refresh may have replaced it.
                    if (cts.IsCancellationRequested || !OnlinePlayersPanel.IsVisible || UpdatePanel.IsVisible)
                        return;

                    // Rows are cleared before any branch, so the no-link, offline and empty
                    // messages replace the old table instead of showing below it.
                    OnlinePlayersRows.Children.Clear();
                    // A null snapshot is shown as no link to the server, while ServerOffline is a
                    // reply saying the game server itself is down.
                    if (snapshot is null)
                    {
                        ShowOnlinePlayersMessage("Нет связи с сервером");
                        return;
                    }
                    if (snapshot.ServerOffline)
                    {
                        ShowOnlinePlayersMessage("Игровой сервер офлайн");
                        return;
                    }
                    if (snapshot.Players.Count == 0)
                    {
                        ShowOnlinePlayersMessage("Сейчас никого нет онлайн");
                        return;
                    }

                    OnlinePlayersMessage.IsVisible = false;
                    foreach (var player in snapshot.Players)
                    {
                        // The widths 122, 40 and 72 match the name, level and class cells added
                        // below; the star column gives the remaining width to the section id.
                        var row = new Grid
                        {
                            Height = 17,
                            ColumnDefinitions = new ColumnDefinitions("122,40,72,*")
                        };
                        // Name and class use the primary text brush and level the muted one; each
                        // cell falls back to a fixed grey if the resource key is missing.
                        AddOnlinePlayerCell(row, 0, player.Name, "TextPrimaryBrush");
                        AddOnlinePlayerCell(row, 1, player.Level, "TextMutedBrush");
                        AddOnlinePlayerCell(row, 2, player.ClassName, "TextPrimaryBrush");
                        AddOnlinePlayerSectionId(row, 3, player.SectionId);
                        OnlinePlayersRows.Children.Add(row);
                    }
                });
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // The error text is written only if this call is still current and the list is
                    // visible, so a superseded call cannot overwrite a newer result.
                    if (!cts.IsCancellationRequested && OnlinePlayersPanel.IsVisible)
                    {
                        OnlinePlayersRows.Children.Clear();
                        ShowOnlinePlayersMessage("Ошибка загрузки игроков");
                    }
                });
            }
            finally
            {
                // The shared field is cleared only if it still points at this call's source. If a
                // newer refresh has replaced it, that refresh keeps ownership so ShowUpdatePanel
                // can still cancel it.
                if (ReferenceEquals(_onlinePlayersCts, cts))
                    _onlinePlayersCts = null;
                cts.Dispose();
            }
        }

        /// <summary>
        /// Adds one text cell to a row. The tooltip carries the full text because CharacterEllipsis
        /// cuts long values to fit the narrow columns.
        /// </summary>
        private static void AddOnlinePlayerCell(Grid row, int column, string text, string brushKey)
        {
            var playerName = new TextBlock
            {
                Text = text,
                FontSize = 11,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                Foreground = GetBrush(brushKey, "#cccccc")
            };
            ToolTip.SetTip(playerName, text);
            Grid.SetColumn(playerName, column);
            row.Children.Add(playerName);
        }

        /// <summary>
        /// Trims, upper-cases and folds three spelling variants into GREENILL, so " greennil "
        /// becomes "GREENILL"; null becomes an empty string.
        /// </summary>
        private static string NormalizeSectionId(string? sectionId)
        {
            var normalized = (sectionId ?? string.Empty).Trim().ToUpperInvariant();
            return normalized is "GREENNILL" or "GREENNIL" or "GREENIL" ? "GREENILL" : normalized;
        }

        /// <summary>
        /// Shows a 16 by 16 icon for a known section id. An unknown id is shown as accent text, and
        /// an empty one as a dash.
        /// </summary>
        private static void AddOnlinePlayerSectionId(Grid row, int column, string? sectionId)
        {
            var normalizedSectionId = NormalizeSectionId(sectionId);
            if (!KnownSectionIds.Contains(normalizedSectionId))
            {
                AddOnlinePlayerCell(row, column, normalizedSectionId.Length == 0 ? "—" : normalizedSectionId, "AccentBrush");
                return;
            }
            try
            {
                // SectionIdIcons caches each decoded bitmap by id, so an asset is loaded once and
                // then shared by every row across refreshes.
                if (!SectionIdIcons.TryGetValue(normalizedSectionId, out var bitmap))
                {
                    using var stream = Avalonia.Platform.AssetLoader.Open(new System.Uri($"avares://Launcher/Assets/SectionIds/{normalizedSectionId.ToUpperInvariant()}.png"));
                    bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
                    SectionIdIcons.Add(normalizedSectionId, bitmap);
                }
                var image = new Image
                {
                    Source = bitmap,
                    Width = 16,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
                };
                ToolTip.SetTip(image, normalizedSectionId);
                Grid.SetColumn(image, column);
                row.Children.Add(image);
            }
            catch (Exception)
            {
                // If the asset cannot be opened or decoded, the id is shown as text instead, so
                // the row still gets its fourth cell.
                AddOnlinePlayerCell(row, column, normalizedSectionId, "AccentBrush");
            }
        }

        /// <summary>
        /// Reads the voice server state and shows it as text and colour. Any state other than
        /// Online or Offline gets the no-link text and brush. The method does nothing while the
        /// update panel is visible.
        /// </summary>
        private async Task UpdateVoiceStatusAsync()
        {
            if (UpdatePanel.IsVisible)
                return;

            var state = await _voiceStatusService.GetAsync();
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                VoiceStatusValueText.Text = state switch
                {
                    VoiceServerState.Online => "Онлайн",
                    VoiceServerState.Offline => "Офлайн",
                    _ => "Нет связи"
                };
                VoiceStatusValueText.Foreground = state switch
                {
                    VoiceServerState.Online => OnlineBrush,
                    VoiceServerState.Offline => OfflineBrush,
                    _ => NoLinkBrush
                };
            });
        }

        /// <summary>
        /// Shows the community server's online count. A null or invalid result shows the
        /// unavailable text with an arrow cursor and empties the invite link, which makes
        /// DiscordText_PointerPressed do nothing; exceptions are ignored and leave the widget
        /// unchanged.
        /// </summary>
        private async Task UpdateDiscordStatsAsync()
        {
            try
            {
                var discord = await _discordStatsService.GetAsync();
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    if (discord is null || !discord.IsValid)
                    {
                        DiscordText.Text = "Дискорд: недоступно";
                        DiscordText.Foreground = DiscordOffBrush;
                        DiscordText.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Arrow);
                        _discordInviteUrl = "";
                        return;
                    }
                    // A reply without an invite keeps the link from an earlier successful reply
                    // instead of clearing it.
                    if (!string.IsNullOrEmpty(discord.InstantInvite))
                        _discordInviteUrl = discord.InstantInvite;
                    DiscordText.Text = $"Дискорд: {discord.PresenceCount} в сети";
                    DiscordText.Foreground = DiscordOnBrush;
                    DiscordText.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens the stored invite link in the browser: through shell execute on Windows, xdg-open
        /// on Linux and open on macOS. On any other platform nothing happens.
        /// </summary>
        private void DiscordText_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if (string.IsNullOrEmpty(_discordInviteUrl))
                return;

            try
            {
                var url = _discordInviteUrl;
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    Process.Start("xdg-open", url);
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    Process.Start("open", url);
                }
            }
            catch (Exception)
            {
                // Non-critical: ignore browser launch errors
            }
        }

        /// <summary>
        /// Cancelling here stops a running refresh from writing rows behind the panel.
        /// RefreshOnlinePlayersAsync also refuses to start while UpdatePanel is visible.
        /// </summary>
        private void ShowUpdatePanel()
        {
            _onlinePlayersCts?.Cancel();
            ServerStatsPanel.IsVisible = false;
            UpdatePanel.IsVisible = true;
        }

        /// <summary>
        /// Brings the stats panel back and restarts the player refresh that ShowUpdatePanel
        /// cancelled, but only if the player list is shown.
        /// </summary>
        private void HideUpdatePanel()
        {
            UpdatePanel.IsVisible = false;
            ServerStatsPanel.IsVisible = true;
            if (OnlinePlayersPanel.IsVisible)
                _ = RefreshOnlinePlayersAsync();
        }

        /// <summary>
        /// Hides the update panel once after five seconds. Any earlier timer is stopped first, so a
        /// stale tick cannot hide a panel that was shown again later.
        /// </summary>
        private void ScheduleAutoHideUpdatePanel()
        {
            _autoHideUpdateTimer?.Stop();
            _autoHideUpdateTimer = new Avalonia.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            // The tick stops and clears the timer before hiding, so it fires only once and
            // CloseUpdateButton_Click sees no pending timer.
            _autoHideUpdateTimer.Tick += (_, __) =>
            {
                _autoHideUpdateTimer?.Stop();
                _autoHideUpdateTimer = null;
                HideUpdatePanel();
            };
            _autoHideUpdateTimer.Start();
        }

        /// <summary>
        /// Stopping the pending timer first keeps a later auto-hide from closing the panel when
        /// another check reopens it.
        /// </summary>
        private void CloseUpdateButton_Click(object? sender, RoutedEventArgs e)
        {
            _autoHideUpdateTimer?.Stop();
            _autoHideUpdateTimer = null;
            HideUpdatePanel();
        }

        /// <summary>
        /// Checks for a newer launcher build unless QUALAREX_SKIP_LAUNCHER_UPDATE is exactly "1".
        /// After the user confirms, it shows progress, runs the updater, and shuts the launcher
        /// down with exit code 0 once PrepareAndRunUpdaterAsync returns.
        /// </summary>
        private async Task AutoCheckLauncherUpdateAsync()
        {
            try
            {
                if (string.Equals(
                        Environment.GetEnvironmentVariable("QUALAREX_SKIP_LAUNCHER_UPDATE"),
                        "1", StringComparison.Ordinal))
                {
                    LauncherUpdateDiagnostics.Write(
                        "CHECK SKIPPED: local test mode (QUALAREX_SKIP_LAUNCHER_UPDATE=1)");
                    return;
                }

                // Let the window finish first paint before checking for updates.
                await Task.Delay(200);
                var result = await _launcherUpdateService.CheckAsync();
                // A failed check and an up-to-date launcher both return quietly, with no panel or
                // prompt shown.
                if (!result.CheckSucceeded || !result.HasUpdates)
                    return;

                int fileCount = result.FilesToUpdate.Count;
                string message =
                    $"Доступна новая версия лаунчера (v{result.ManifestVersion}).\n\n" +
                    $"Файлов для обновления: {fileCount}.\n\n" +
                    "Обновить сейчас? Лаунчер будет перезапущен.";

                var confirmed = await ShowConfirmDialogAsync(
                    "Обновление лаунчера", message);
                if (!confirmed)
                    return;

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    ShowUpdatePanel();
                    UpdateStatusText.Text = "Подготовка обновления лаунчера...";
                    UpdateProgressBar.IsVisible = true;
                    UpdateProgressBar.Value = 0;
                    UpdateButton.IsVisible = false;
                    CloseUpdateButton.IsVisible = false;
                    // Play stays disabled while files are prepared, so the game cannot start
                    // during the handoff to the updater.
                    PlayButton.IsEnabled = false;
                });

                // The downloading phase gets a detailed line with the file's percent; every other
                // phase shows its name, the current file and its position, for example 3/12.
                var progress = new Progress<UpdateProgress>(p =>
                {
                    UpdateProgressBar.Value = p.TotalPercent;
                    if (p.Phase == "Скачивание")
                    {
                        UpdateStatusText.Text =
                            $"Загрузка {p.CurrentFile}... {p.FilePercent:F0}% ({p.FileIndex}/{p.TotalFiles})";
                    }
                    else
                    {
                        UpdateStatusText.Text =
                            $"{p.Phase}: {p.CurrentFile} ({p.FileIndex}/{p.TotalFiles})";
                    }
                });

                await _launcherUpdateService.PrepareAndRunUpdaterAsync(
                    result.FilesToUpdate, progress);

                LauncherUpdateDiagnostics.Write(
                    "UI HANDOFF: updater confirmed READY; shutting down current launcher.");

                // Shutdown happens only under the classic desktop lifetime; otherwise the method
                // returns and the launcher window stays open.
                if (global::Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                {
                    desktop.Shutdown(0);
                }
            }
            catch (Exception ex)
            {
                // A failure in the check, the prompt or the preparation ends here. It is logged,
                // the panel is hidden, Play is enabled again and the message is shown through the
                // same dialog.
                LauncherUpdateDiagnostics.Write("UI UPDATE FAILED: " + ex);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    HideUpdatePanel();
                    PlayButton.IsEnabled = true;
                });
                await ShowConfirmDialogAsync(
                    "Ошибка обновления",
                    "Не удалось подготовить обновление: " + ex.Message);
            }
        }

        /// <summary>
        /// Waits 500 ms, then runs a quiet check only if AutoUpdate is enabled in the stored
        /// settings. Any error is ignored.
        /// </summary>
        private async Task AutoCheckUpdatesAsync()
        {
            try
            {
                await Task.Delay(500);
                if (!_registry.AutoUpdate)
                    return;

                await RunCheckAsync(isAutomatic: true);
            }
            catch (Exception)
            {
                // Non-critical
            }
        }

        /// <summary>
        /// Checks for game-file updates on the update panel. A manual check leaves its result on
        /// screen with a close button. An automatic check hides the panel again when the check
        /// fails or finds nothing, and stays open only when updates exist.
        /// </summary>
        private async Task RunCheckAsync(bool isAutomatic)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Show the panel via ShowUpdatePanel so the player-list auto-
                // refresh stops while we check (and closing it will resume it).
                ShowUpdatePanel();

                UpdateStatusText.Text = "Проверка обновлений...";
                UpdateProgressBar.IsVisible = false;
                UpdateButton.IsVisible = false;
                CloseUpdateButton.IsVisible = false;
            });

            var result = await _updateService.CheckAsync();
            // Stored for UpdateButton_Click, which installs exactly the FilesToUpdate list from
            // this check.
            _lastCheck = result;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (!_lastCheck.CheckSucceeded)
                {
                    if (!isAutomatic)
                    {
                        UpdateStatusText.Text = $"Не удалось проверить обновления. {_lastCheck.ErrorMessage}";
                        CloseUpdateButton.IsVisible = true;
                    }
                    else
                    {
                        HideUpdatePanel();
                    }
                    return;
                }

                if (!_lastCheck.HasUpdates)
                {
                    if (!isAutomatic)
                    {
                        UpdateStatusText.Text = "У вас последняя версия. Обновлений нет.";
                        CloseUpdateButton.IsVisible = true;
                    }
                    else
                    {
                        HideUpdatePanel();
                    }
                    return;
                }

                // The count is the number of entries in FilesToUpdate, for example 4 gives four
                // files, and the Update button only becomes visible in this case.
                int fileCount = _lastCheck.FilesToUpdate.Count;
                UpdateStatusText.Text = $"Доступно обновление: {fileCount} файл(ов).";
                UpdateButton.IsVisible = true;
                CloseUpdateButton.IsVisible = true;
            });
        }

        /// <summary>
        /// Installs the files from the last check and returns if there was no check or it found
        /// nothing. Buttons are hidden and Play disabled during the install. Success schedules the
        /// auto-hide, while cancellation or an error shows Update again so the user can retry with
        /// the same list.
        /// </summary>
        private async void UpdateButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_lastCheck is null || !_lastCheck.HasUpdates)
                return;

            UpdateButton.IsEnabled = false;
            UpdateButton.IsVisible = false;
            CloseUpdateButton.IsVisible = false;
            UpdateProgressBar.IsVisible = true;
            UpdateProgressBar.Value = 0;
            PlayButton.IsEnabled = false;

            // The field holds a source only while an install runs; the finally block disposes and
            // clears it.
            _updateCts = new CancellationTokenSource();

            var progress = new Progress<UpdateProgress>(p =>
            {
                UpdateProgressBar.Value = p.TotalPercent;
                if (p.Phase == "Скачивание")
                {
                    UpdateStatusText.Text = $"Скачивание {p.CurrentFile}... {p.FilePercent:F0}% ({p.FileIndex}/{p.TotalFiles})";
                }
                else
                {
                   UpdateStatusText.Text = $"{p.Phase}: {p.CurrentFile} ({p.FileIndex}/{p.TotalFiles})";
                }
            });

            try
            {
                await _updateService.UpdateAsync(_lastCheck.FilesToUpdate, progress, _updateCts.Token);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateStatusText.Text = "Обновление завершено! Можно играть.";
                    UpdateProgressBar.Value = 100;
                    UpdateProgressBar.IsVisible = false;
                    CloseUpdateButton.IsVisible = true;
                    PlayButton.IsEnabled = true;
                    // After a successful install the panel closes by itself after five seconds
                    // unless the user closes it first.
                    ScheduleAutoHideUpdatePanel();
                });
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateStatusText.Text = "Обновление отменено.";
                    UpdateProgressBar.IsVisible = false;
                    UpdateButton.IsEnabled = true;
                    UpdateButton.IsVisible = true;
                    CloseUpdateButton.IsVisible = true;
                    PlayButton.IsEnabled = true;
                });
            }
            catch (Exception ex)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    UpdateStatusText.Text = "Ошибка обновления: " + ex.Message;
                    UpdateProgressBar.IsVisible = false;
                    UpdateButton.IsEnabled = true;
                    UpdateButton.IsVisible = true;
                    CloseUpdateButton.IsVisible = true;
                    PlayButton.IsEnabled = true;
                });
            }
            finally
            {
                // Clearing the field after disposing it means no later code can cancel a token
                // source that is already disposed.
                _updateCts?.Dispose();
                _updateCts = null;
            }
        }

        /// <summary>
        /// Swaps in a pending game patch. It looks in the base directory, or in the parent
        /// directory when neither the patch nor the executable is found there. The old backup is
        /// deleted, the current executable becomes the backup, and the patch is renamed to the
        /// executable. This order is needed because File.Move throws when its target already
        /// exists.
        /// </summary>
        private void CheckForGameUpdate()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string patPath = Path.Combine(baseDir, "psobb.pat");
                string exePath = Path.Combine(baseDir, "psobb.exe");
                string bakPath = Path.Combine(baseDir, "psobb.exe.bak");

                // Fallback if running from a subfolder like "Launcher"
                if (!File.Exists(patPath) && !File.Exists(exePath))
                {
                    string parentDir = Path.GetFullPath(Path.Combine(baseDir, ".."));
                    patPath = Path.Combine(parentDir, "psobb.pat");
                    exePath = Path.Combine(parentDir, "psobb.exe");
                    bakPath = Path.Combine(parentDir, "psobb.exe.bak");
                }

                if (File.Exists(patPath))
                {
                    if (File.Exists(bakPath)) File.Delete(bakPath);
                    if (File.Exists(exePath)) File.Move(exePath, bakPath);
                    File.Move(patPath, exePath);
                }
            }
            catch (Exception)
            {
                // Non-critical background step
            }
        }

        /// <summary>
        /// Starts the game unless a process named PsoBB is already running. The executable is
        /// looked up in the base directory, then in the parent directory. On Windows the registry
        /// defaults are ensured first, and a failure there cancels the launch. Other platforms
        /// start it through wine. Afterwards the launcher closes or minimises, depending on
        /// CloseOnLaunch.
        /// </summary>
        private async void LaunchButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // GetProcessesByName takes the name without its .exe extension.
                if (Process.GetProcessesByName("PsoBB").Length > 0)
                {
                    await ShowInfoDialogAsync("Игра уже запущена", "Процесс PsoBB.exe уже работает. Пожалуйста, закройте игру перед повторным запуском.");
                    return;
                }

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string gameExe = Path.Combine(baseDir, "psobb.exe");

                // If run from a subdirectory like "Launcher", adjust path
                if (!File.Exists(gameExe))
                {
                    string parentExe = Path.GetFullPath(Path.Combine(baseDir, "..", "psobb.exe"));
                    if (File.Exists(parentExe))
                    {
                        gameExe = parentExe;
                        // The working directory follows the executable into the parent folder, so
                        // the game starts in the folder that holds it.
                        baseDir = Path.GetDirectoryName(gameExe) ?? baseDir;
                    }
                }

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    try
                    {
                        _registry.EnsureLegacyGameDefaults();
                    }
                    catch (Exception ex)
                    {
                        await ShowInfoDialogAsync(
                            "Реестр PSOBB",
                            "Не удалось подготовить настройки игры в " +
                            "HKCU\\Software\\SonicTeam\\PSOBB.\nНастройки игроков не изменены.\n\n" +
                            ex.Message);
                        return;
                    }

                    Process.Start(new ProcessStartInfo(gameExe) { WorkingDirectory = baseDir });
                }
                else
                {
                    // The quotes keep a path that contains spaces together as one argument to
                    // wine.
                    Process.Start(new ProcessStartInfo("wine") { Arguments = $"\"{gameExe}\"", WorkingDirectory = baseDir });
                }

                if (_registry.CloseOnLaunch)
                {
                    if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
                    {
                        desktop.Shutdown();
                    }
                }
                else
                {
                    WindowState = WindowState.Minimized;
                }
            }
            catch (Exception ex)
            {
                await ShowInfoDialogAsync("Ошибка", "Не удалось запустить игру: " + ex.Message);
            }
        }

        /// <summary>
        /// After the settings dialog closes, the automatic check runs again, so a changed
        /// AutoUpdate setting takes effect straight away.
        /// </summary>
        private async void SettingsButton_Click(object? sender, RoutedEventArgs e)
        {
            var dialog = new SettingsWindow();
            await dialog.ShowDialog(this);
            _ = AutoCheckUpdatesAsync();
        }

        private void DonateButton_PointerEntered(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            // The heart is filled only while the pointer is over the button; PointerExited sets it
            // back to transparent.
            DonateHeart.Fill = new SolidColorBrush(Color.Parse("#DA6884"));
        }

        private void DonateButton_PointerExited(object? sender, Avalonia.Input.PointerEventArgs e)
        {
            DonateHeart.Fill = Brushes.Transparent;
        }

        /// <summary>
        /// Opens the donation page through shell execute. On failure a dialog shows the address to
        /// open by hand, together with the exception message.
        /// </summary>
        private async void DonateButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(DonatePageUrl)
                    {
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                await ShowInfoDialogAsync(
                    "Не удалось открыть страницу",
                    "Не удалось открыть страницу поддержки Лаконии. " +
                    "Откройте адрес https://game-portal.example/donate в браузере вручную.\n\n" +
                    ex.Message);
            }
        }

        /// <summary>
        /// Opens the project website with the same per-platform launch as the invite link; launch
        /// errors are ignored.
        /// </summary>
        private void WebsiteButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var url = "https://game-portal.example";
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Process.Start("xdg-open", url);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", url);
                }
            }
            catch (Exception)
            {
                // Non-critical: ignore browser launch errors
            }
        }

        private void ModsButton_Click(object? sender, RoutedEventArgs e)
        {
            var dialog = new ModsWindow();
            dialog.ShowDialog(this);
        }

        private void EventsButton_Click(object? sender, RoutedEventArgs e)
        {
            var dialog = new EventsWindow();
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Tries to restore a saved portal session and ignores any failure. The account widget is
        /// refreshed in either case, so it shows the restored user or the signed-out state.
        /// </summary>
        private async Task TryRestorePortalSessionAsync()
        {
            try
            {
                await _authService.TryRestoreAsync();
            }
            catch (Exception)
            {
                // Best-effort
            }

            await Dispatcher.UIThread.InvokeAsync(UpdateAccountWidget);
        }

        private void UpdateAccountWidget()
        {
            // The guard returns early if either control is null.
            if (AccountButton is null || GreetingText is null)
                return;

            if (_authService.IsAuthenticated && _authService.User is { } user)
            {
                // The greeting uses DisplayName when it is set and falls back to Username
                // otherwise.
                var name = string.IsNullOrEmpty(user.DisplayName) ? user.Username : user.DisplayName;
                GreetingText.Text = "Привет, " + name;
                GreetingText.Foreground = GetBrush("TextPrimaryBrush", "#d5dae1");
                ToolTip.SetTip(AccountButton, "Открыть портал игрока");
            }
            else
            {
                GreetingText.Text = "";
                ToolTip.SetTip(AccountButton, "Войти в портал");
            }
        }

        /// <summary>
        /// A signed-out user sees the login window first; cancelling it returns without opening the
        /// portal. A signed-in user goes straight to the portal.
        /// </summary>
        private async void AccountButton_Click(object? sender, RoutedEventArgs e)
        {
            if (!_authService.IsAuthenticated)
            {
                var login = new LoginWindow(_authService);
                login.ShowDialog(this);
                var loggedIn = await login.WaitForResultAsync();
                if (!loggedIn)
                    return;
                UpdateAccountWidget();
            }

            ShowPortal();
        }

        /// <summary>
        /// Initialize and the BackRequested handler run only on the first call, because
        /// _portalInitialized is set then. A handler added on every open would run the back steps
        /// once for each earlier open.
        /// </summary>
        private void ShowPortal()
        {
            if (!_portalInitialized)
            {
                _portalInitialized = true;
                PortalViewControl.Initialize(_authService, _profileService, _chatService);
                PortalViewControl.BackRequested += (_, __) =>
                {
                    // Going back hides the portal, shows the main content and refreshes the
                    // greeting, since the portal may have changed the session.
                    PortalViewControl.IsVisible = false;
                    MainContent.IsVisible = true;
                    ApplyCompactLayout(true);
                    UpdateAccountWidget();
                };
            }

            MainContent.IsVisible = false;
            PortalViewControl.IsVisible = true;
            ApplyCompactLayout(true);
        }

        private async Task<bool> ShowConfirmDialogAsync(string title, string message)
        {
            // The dialog is built on the UI thread, and its answer is passed out through the
            // TaskCompletionSource. Awaiting tcs.Task waits for the user's choice, not just for
            // the dialog to open.
            var tcs = new TaskCompletionSource<bool>();
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var dialog = new ConfirmDialog(title, message);
                dialog.ShowDialog(this);
                bool result = await dialog.WaitForResultAsync();
                tcs.SetResult(result);
            });
            return await tcs.Task;
        }

        /// <summary>
        /// An info prompt is the confirm dialog with its answer thrown away.
        /// </summary>
        private async Task ShowInfoDialogAsync(string title, string message)
        {
            await ShowConfirmDialogAsync(title, message);
        }

        private void TitleBar_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Only a left-button press on the title bar starts the native window drag.
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
        }
    }
}
