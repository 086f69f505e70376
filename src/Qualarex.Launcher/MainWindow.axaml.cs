/*
 * Builds the launcher's main window and keeps its panels live. The constructor restores saved
 * preferences and the portal session, then starts the periodic work: a one-minute theme schedule
 * check, a 30-second server, voice and Discord stats refresh, a one-second beat-time clock, and
 * background update and changelog checks. Theme changes flow from ThemeManager's static event into
 * the overlay and banner swapping, while the theme popup menu is rebuilt on demand. Server stats
 * responses also carry the server clock that the beat-time label extrapolates from. Registry
 * values persist the compact-mode choice and the last changelog versions seen.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Qualarex.Core.Configuration;
using Qualarex.Core.ServerStats;
using Qualarex.Core.Update;
using Qualarex.Core.Http;
using Qualarex.Core.Services;
using Qualarex.Core.Discord;
using Qualarex.Launcher.Themes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Runtime.Versioning;

namespace Qualarex.Launcher;

[SupportedOSPlatform("windows")]
public partial class MainWindow : Window
{
    private const string ChangelogClientRegKey = "LastSeenChangelogClient";
    private const string ChangelogLauncherRegKey = "LastSeenChangelogLauncher";
    private const string CompactModeRegKey = "LauncherCompactMode";
    private const double FullWindowWidth = 1210.0;
    private const double CompactWindowWidth = 400.0;

    /// <summary>
    /// Shared by the compact-mode preference, the changelog markers and the DPAPI session store
    /// built in the constructor.
    /// </summary>
    private readonly RegistryService _registry = new();
    private bool _compactModeEnabled;
    /// <summary>
    /// Set while the checkbox is reverted in code, so the IsCheckedChanged event this raises is
    /// ignored instead of re-entering the save logic.
    /// </summary>
    private bool _restoringCompactPreference;
    private readonly ElrivioUpdateService _updateService = new();
    private readonly LauncherUpdateService _launcherUpdateService = new();
    private readonly ServerStatsService _serverStatsService = new();
    private readonly OnlinePlayersService _onlinePlayersService = new();
    private readonly VoiceStatusService _voiceStatusService = new();
    private readonly DiscordStatsService _discordStatsService = new();
    private readonly PortalHttpClient _portalHttp;
    private readonly AuthService _authService;
    private readonly ProfileService _profileService;
    private readonly ChatService _chatService;
    private CancellationTokenSource? _updateCts;
    private UpdateCheckResult? _lastCheck;
    private DispatcherTimer? _statsTimer;
    private DispatcherTimer? _beatTimeTimer;
    /// <summary>
    /// Server time estimated at the moment of the last sync, paired with the Stopwatch timestamp in
    /// _serverTimeSyncTimestamp; null means there is no usable server time.
    /// </summary>
    private DateTimeOffset? _serverTimeAtSync;
    private long _serverTimeSyncTimestamp;
    private DispatcherTimer? _seasonalScheduleTimer;
    private IImage? _regularBanner;
    private readonly Dictionary<string, Bitmap> _seasonalBannerCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Themes whose banner asset failed to load, so the lookup is not repeated on every theme
    /// refresh.
    /// </summary>
    private readonly HashSet<string> _seasonalMissingBanners = new(StringComparer.Ordinal);
    private readonly List<RadioButton> _themeRadios = new();
    private string _discordInviteUrl = "https://discord.com/invite/EXAMPLE";
    private CancellationTokenSource? _onlinePlayersCts;
    private DispatcherTimer? _autoHideUpdateTimer;
    private bool _portalInitialized = false;
    private const string DonatePageUrl = "https://portal.example/donate";

    public MainWindow()
    {
        InitializeComponent();
        // A failure to write the defaults is ignored so the window still opens.
        try { _registry.EnsureLegacyGameDefaults(); }
        catch (Exception) { }
        try { _compactModeEnabled = _registry.GetBool(CompactModeRegKey, defaultValue: false); }
        catch (Exception) { _compactModeEnabled = false; }
        // No recentering here, because the window has not been shown yet and has no position to
        // keep centred.
        ApplyCompactLayout(recenter: false);

        // Display "v1.0" style.
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // A null assembly version yields "v.".
        VersionText.Text = $"v{version?.Major}.{version?.Minor}";

        const string portalApiBase = "https://portal.example/api";
        _portalHttp = new PortalHttpClient(portalApiBase);
        ISessionStore store = OperatingSystem.IsWindows()
            ? new WindowsDpapiSessionStore(_registry)
            : new FileSessionStore();
        _authService = new AuthService(_portalHttp, store);
        _profileService = new ProfileService(_portalHttp, _authService);
        _chatService = new ChatService(_portalHttp, _authService);
        // Post moves the widget update onto the UI thread, whichever thread raises AuthChanged.
        _authService.AuthChanged += (_, _) => Dispatcher.UIThread.Post(UpdateAccountWidget);


        TryRestorePortalSessionAsync();
        // Captured from the XAML before any seasonal swap, so it can be restored when a
        // non-seasonal theme is active or the window closes.
        _regularBanner = LauncherBanner.Source;
        ThemeManager.EffectiveThemeChanged += HandleEffectiveThemeChanged;
        // ThemeManager is static, so its handler must be detached here or it would keep this
        // window reachable. The banner is reset before the cached bitmaps are disposed, so the
        // image never holds a disposed bitmap.
        Closed += (_, _) =>
        {
            ThemeManager.EffectiveThemeChanged -= HandleEffectiveThemeChanged;
            _seasonalScheduleTimer?.Stop();
            _beatTimeTimer?.Stop();
            LauncherBanner.Source = _regularBanner;
            foreach (var bitmap in _seasonalBannerCache.Values)
                bitmap.Dispose();
            _seasonalBannerCache.Clear();
        };
        UpdateSeasonalDecorations(ThemeManager.CurrentEffectiveTheme);
        _seasonalScheduleTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        // Each minute lets ThemeManager switch a scheduled theme; a change returns here through
        // EffectiveThemeChanged.
        _seasonalScheduleTimer.Tick += (_, _) => ThemeManager.RefreshScheduledTheme();
        _seasonalScheduleTimer.Start();
        BuildThemeMenu();
        CheckForGameUpdate();
        StartServerStatsTimer();
        StartBeatTimeTimer();
        AutoCheckLauncherUpdateAsync();
        AutoCheckUpdatesAsync();
        ShowChangelogIfNeededAsync();
    }

    private async System.Threading.Tasks.Task ShowChangelogIfNeededAsync()
    {
        try
        {
            // Short delay so the dialog appears after the window has rendered.
            await System.Threading.Tasks.Task.Delay(600);

            string? clientVersion = null;
            string? launcherVersion = null;

            var clientCheck = await _updateService.CheckAsync();
            if (clientCheck.CheckSucceeded && !string.IsNullOrEmpty(clientCheck.ManifestVersion))
                clientVersion = clientCheck.ManifestVersion;

            var launcherCheck = await _launcherUpdateService.CheckAsync();
            if (launcherCheck.CheckSucceeded && !string.IsNullOrEmpty(launcherCheck.ManifestVersion))
                launcherVersion = launcherCheck.ManifestVersion;

            if (string.IsNullOrEmpty(clientVersion) && string.IsNullOrEmpty(launcherVersion))
                return;

            var lastClient = _registry.GetString(ChangelogClientRegKey);
            var lastLauncher = _registry.GetString(ChangelogLauncherRegKey);

            // A missing stored value also counts as changed, so the first launch with a known
            // version shows the changelog.
            bool clientChanged  = !string.IsNullOrEmpty(clientVersion)
                               && !string.Equals(lastClient, clientVersion, StringComparison.OrdinalIgnoreCase);
            bool launcherChanged = !string.IsNullOrEmpty(launcherVersion)
                                && !string.Equals(lastLauncher, launcherVersion, StringComparison.OrdinalIgnoreCase);

            if (!clientChanged && !launcherChanged)
                return;

            var changelog = await _updateService.FetchChangelogAsync();
            if (string.IsNullOrEmpty(changelog))
                return;

            // Versions are stored only after the dialog has been awaited; if fetching or showing
            // fails, nothing is saved and the check runs again next launch.
            await ShowConfirmDialogAsync("Что нового", changelog);

            if (!string.IsNullOrEmpty(clientVersion))
                _registry.SetString(ChangelogClientRegKey, clientVersion);
            if (!string.IsNullOrEmpty(launcherVersion))
                _registry.SetString(ChangelogLauncherRegKey, launcherVersion);
        }
        catch (Exception) { /* silently ignore — changelog is optional UI */ }
    }

    private void HandleEffectiveThemeChanged(string effectiveTheme) =>
        UpdateSeasonalDecorations(effectiveTheme);

    private void UpdateSeasonalDecorations(string effectiveTheme)
    {
        MainSeasonalOverlay.ThemeId = effectiveTheme;
        if (!ThemeManager.IsSeasonalTheme(effectiveTheme))
        {
            LauncherBanner.Source = _regularBanner;
            return;
        }

        // Loads a banner only on a cache miss for a theme that has not already failed, so each
        // theme's asset is tried once per window.
        if (!_seasonalBannerCache.TryGetValue(effectiveTheme, out var bitmap) &&
            !_seasonalMissingBanners.Contains(effectiveTheme))
        {
            try
            {
                var assemblyName = typeof(MainWindow).Assembly.GetName().Name ?? "Launcher";
                // The asset name is built from the theme id, so a seasonal theme without a
                // matching PNG lands in the missing set.
                var uri = new Uri($"avares://{assemblyName}/Qualarex_banner_{effectiveTheme}.png");
                using var stream = Avalonia.Platform.AssetLoader.Open(uri);
                bitmap = new Bitmap(stream);
                _seasonalBannerCache[effectiveTheme] = bitmap;
            }
            catch (Exception)
            {
                _seasonalMissingBanners.Add(effectiveTheme);
            }
        }

        // bitmap stays null when the theme is marked missing, which falls back to the regular
        // banner.
        LauncherBanner.Source = bitmap ?? _regularBanner;
    }

    private void ApplyCompactLayout(bool recenter = true)
    {
        // An open portal view forces the full layout even with compact mode on.
        var compact = _compactModeEnabled && !PortalViewControl.IsVisible;
        var targetWidth = compact ? CompactWindowWidth : FullWindowWidth;
        var previousWidth = Width;
        MainContent.ColumnDefinitions[0].Width = compact
            ? new GridLength(0)
            : new GridLength(1, GridUnitType.Star);
        LauncherBanner.IsVisible = !compact;
        if (recenter && IsVisible && Math.Abs(previousWidth - targetWidth) > 0.5)
        {
            // Width is in logical units and Position in physical pixels, so half the width change
            // is scaled and shifted to keep the centre fixed. Going from 1210 to 400 at scaling
            // 1.5 gives 810 × 1.5 / 2 = 607.5, rounded to 608 pixels right.
            var delta = (previousWidth - targetWidth) * DesktopScaling / 2.0;
            Position = new PixelPoint(
                Position.X + (int)Math.Round(delta),
                Position.Y);
        }

        Width = targetWidth;
    }

    private async void CompactModeCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        if (_restoringCompactPreference || sender is not CheckBox checkBox)
            return;

        var enabled = checkBox.IsChecked == true;
        // Also drops the event raised when the menu is rebuilt with a checkbox already matching
        // the stored state.
        if (enabled == _compactModeEnabled)
            return;
        try
        {
            // The registry is written first; if it throws, the field and layout stay unchanged and
            // the checkbox is reverted below.
            _registry.SetBool(CompactModeRegKey, enabled);
            _compactModeEnabled = enabled;
            ThemePopup.IsOpen = false;
            ApplyCompactLayout();
        }
        catch (Exception ex)
        {
            _restoringCompactPreference = true;
            try { checkBox.IsChecked = _compactModeEnabled; }
            finally { _restoringCompactPreference = false; }
            ThemePopup.IsOpen = false;
            await ShowConfirmDialogAsync(
                "Компактный режим",
                "Не удалось сохранить настройку компактного режима.\n\n" + ex.Message);
        }
    }

    /// <summary>
    /// Rebuilds the popup from scratch, either the schedule, compact and standard view or the
    /// seasonal view, each with a button that rebuilds the other.
    /// </summary>
    private void BuildThemeMenu(bool showSeasonal = false)
    {
        if (ThemeMenuPanel == null) return;
        ThemeMenuPanel.Children.Clear();
        // Radios from the previous build are dropped with the panel children, so the list holds
        // only the visible ones.
        _themeRadios.Clear();
        var selected = ThemeManager.GetSelectedTheme();

        if (showSeasonal)
        {
            var seasonalBack = CreateThemeNavigationButton("‹  Обычные темы");
            seasonalBack.Click += (_, _) => BuildThemeMenu();
            ThemeMenuPanel.Children.Add(seasonalBack);
            ThemeMenuPanel.Children.Add(CreateThemeHeading("СЕЗОННЫЕ ТЕМЫ"));
            foreach (var id in ThemeManager.SeasonalThemes)
                AddThemeRadio(ThemeMenuPanel, id, selected);
            return;
        }

        ThemeMenuPanel.Children.Add(CreateThemeHeading("РАСПИСАНИЕ"));
        AddThemeRadio(ThemeMenuPanel, "auto", selected);

        var compactCheckBox = new CheckBox
        {
            Content = "Компактный режим",
            IsChecked = _compactModeEnabled,
            Margin = new Avalonia.Thickness(8, 3, 0, 6),
            MinHeight = 28,
        };
        ToolTip.SetTip(compactCheckBox,
            "Скрыть баннер и уменьшить окно. Портал игрока временно откроется в полном размере.");
        // Each rebuild creates a new checkbox and handler; the old one leaves the panel along with
        // the rest.
        compactCheckBox.IsCheckedChanged += CompactModeCheckBox_Changed;
        ThemeMenuPanel.Children.Add(compactCheckBox);

        ThemeMenuPanel.Children.Add(CreateThemeHeading("ОБЫЧНЫЕ ТЕМЫ"));
        foreach (var id in ThemeManager.StandardThemes)
            AddThemeRadio(ThemeMenuPanel, id, selected);

        var seasonalButton = CreateThemeNavigationButton("Сезонные темы  ›");
        seasonalButton.Margin = new Avalonia.Thickness(0, 9, 0, 0);
        ToolTip.SetTip(seasonalButton, "Открыть праздничные и сезонные оформления");
        seasonalButton.Click += (_, _) => BuildThemeMenu(showSeasonal: true);
        ThemeMenuPanel.Children.Add(seasonalButton);
    }

    private static Button CreateThemeNavigationButton(string title) => new()
    {
        Content = title,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        MinHeight = 34,
        Classes = { "theme-nav" },
    };

    private static TextBlock CreateThemeHeading(string title) => new()
    {
        Text = title,
        FontSize = 10,
        FontWeight = Avalonia.Media.FontWeight.Bold,
        Margin = new Avalonia.Thickness(8, 7, 8, 5),
    };

    private void AddThemeRadio(Avalonia.Controls.Panel panel, string id, string selected)
    {
        var radio = new RadioButton
        {
            Content = ThemeManager.GetDisplayName(id),
            GroupName = "ThemeGroup",
            IsChecked = id == selected,
            Tag = id,
            Padding = new Avalonia.Thickness(8, 6, 8, 6),
            FontSize = 13,
        };
        radio.Click += ThemeItem_Click;
        panel.Children.Add(radio);
        _themeRadios.Add(radio);
    }

    private void ThemeItem_Click(object? sender, RoutedEventArgs e)
    {
        // The theme id comes from the radio's Tag, set in AddThemeRadio.
        if (sender is not RadioButton { Tag: string id }) return;
        ThemeManager.SaveSelectedTheme(id);
        ThemeManager.ApplyTheme(id);
        if (ThemePopup != null)
            ThemePopup.IsOpen = false;
        // Queued at Background priority so the stats texts are redrawn after pending
        // higher-priority UI work from the theme switch.
        Dispatcher.UIThread.Post(() => { _ = UpdateServerStatsAsync(); _ = UpdateDiscordStatsAsync(); }, DispatcherPriority.Background);
    }

    private void ThemeButton_Click(object? sender, RoutedEventArgs e)
    {
        if (ThemePopup == null) return;
        ThemePopup.IsOpen = !ThemePopup.IsOpen;
        if (ThemePopup.IsOpen)
        {
            var selected = ThemeManager.GetSelectedTheme();
            // Opens on the seasonal view when the saved theme is seasonal, so the checked radio is
            // visible.
            BuildThemeMenu(showSeasonal: ThemeManager.IsSeasonalTheme(selected));
        }
    }

    private static IBrush GetBrush(string key, string fallback = "#00000000")
    {
        if (Application.Current is not null &&
            Application.Current.TryFindResource(key, out var res) &&
            res is IBrush brush)
            return brush;
        // The default fallback has zero alpha, giving a transparent brush when the resource key is
        // missing.
        return new SolidColorBrush(Avalonia.Media.Color.Parse(fallback));
    }

    private void StartServerStatsTimer()
    {
        // The first refresh starts at once without waiting for the first 30-second tick.
        _ = UpdateServerStatsAsync();
        _ = UpdateVoiceStatusAsync();
        _ = UpdateDiscordStatsAsync();
        _statsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _statsTimer.Tick += async (_, _) =>
        {
            await UpdateServerStatsAsync();
            await UpdateVoiceStatusAsync();
            await UpdateDiscordStatsAsync();
            // Within a tick the requests run one after another. The player list is reloaded only
            // while it is on screen and no update is in progress.
            if (OnlinePlayersPanel.IsVisible && !UpdatePanel.IsVisible)
                await RefreshOnlinePlayersAsync();
        };
        _statsTimer.Start();
    }

    private void StartBeatTimeTimer()
    {
        // Stops any earlier timer so repeated calls do not stack tick handlers.
        _beatTimeTimer?.Stop();
        _beatTimeTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _beatTimeTimer.Tick += (_, _) => UpdateBeatTimeLabel();
        _beatTimeTimer.Start();
        // Drawn once immediately so the label does not wait a full second.
        UpdateBeatTimeLabel();
    }

    private void SyncBeatTime(long? serverUnixMs, TimeSpan requestDuration)
    {
        // A missing value or one outside the hard-coded bounds clears the sync, turning the label
        // into the no-data state.
        if (serverUnixMs is null or < 1577836800000 or > 4102444800000)
        {
            _serverTimeAtSync = null;
            UpdateBeatTimeLabel();
            return;
        }

        try
        {
            var serverTime = DateTimeOffset.FromUnixTimeMilliseconds(serverUnixMs.Value);
            // Half the round trip approximates transit time, capped at one second: a 300 ms
            // request adds 150 ms, a 4 s request adds 1 s.
            var maximumNetworkPath = TimeSpan.FromTicks(Math.Min(requestDuration.Ticks / 2, TimeSpan.FromSeconds(1).Ticks));
            _serverTimeAtSync = serverTime + maximumNetworkPath;
            // A monotonic timestamp lets the label advance by elapsed time without depending on
            // the local clock.
            _serverTimeSyncTimestamp = Stopwatch.GetTimestamp();
        }
        catch (ArgumentOutOfRangeException)
        {
            _serverTimeAtSync = null;
        }
        UpdateBeatTimeLabel();
    }

    private void UpdateBeatTimeLabel()
    {
        if (_serverTimeAtSync is not { } syncedAt)
        {
            ServerBeatTimeText.Text = "@--- (нет данных)";
            return;
        }

        // Extrapolates from the last sync; once it is older than MaxBeatTimeAge the label shows a
        // lost-link state.
        var age = Stopwatch.GetElapsedTime(_serverTimeSyncTimestamp);
        if (age > MaxBeatTimeAge)
        {
            ServerBeatTimeText.Text = "@--- (нет связи)";
            return;
        }

        var beat = InternetBeatTime.FromUtc(syncedAt + age);
        // D3 pads the beat to three digits, so 7 is shown as "@007", followed by an even or odd
        // marker.
        ServerBeatTimeText.Text = $"@{beat:D3} ({(InternetBeatTime.IsEven(beat) ? "чётное" : "нечётное")})";
    }

    private async System.Threading.Tasks.Task UpdateServerStatsAsync()
    {
        try
        {
            // Skipped while the update panel is shown.
            if (UpdatePanel.IsVisible) return;
            // Only the request itself is timed, giving SyncBeatTime the round-trip duration.
            var requestStarted = Stopwatch.GetTimestamp();
            var stats = await _serverStatsService.GetAsync();
            var requestDuration = Stopwatch.GetElapsedTime(requestStarted);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Runs before the null check, so a failed request also clears the server time.
                SyncBeatTime(stats?.ServerTimeUnixMs, requestDuration);

                if (stats == null)
                {
                    ServerStatusValueText.Text = "Нет связи";
                    ServerStatusValueText.Foreground = NoLinkBrush;
                    ServerPlayersText.Text = "Игроки онлайн: —";
                    ServerGamesText.Text = "Активных игр: —";
                    ServerUptimeText.Text = "Время работы: —";
                    ServerRatesText.Text = "Рейты: —";
                }
                else if (!stats.IsOnline)
                {
                    ServerStatusValueText.Text = "Офлайн";
                    ServerStatusValueText.Foreground = OfflineBrush;
                    ServerPlayersText.Text = "Игроки онлайн: —";
                    ServerGamesText.Text = "Активных игр: —";
                    ServerUptimeText.Text = "Время работы: —";
                    // Offline still shows the rates, because the response carries them even when
                    // the server is down.
                    ServerRatesText.Text = "Рейты: Опыт " + stats.ExpRate + " · Дроп " + stats.DropRate;
                }
                else
                {
                    ServerStatusValueText.Text = "Онлайн";
                    ServerStatusValueText.Foreground = OnlineBrush;
                    ServerPlayersText.Text = $"Игроки онлайн: {stats.Clients}";
                    ServerGamesText.Text = $"Активных игр: {stats.Games}";
                    ServerUptimeText.Text = "Время работы: " + stats.UptimeReadable;
                    ServerRatesText.Text = "Рейты: Опыт " + stats.ExpRate + " · Дроп " + stats.DropRate;
                }
            });
        }
        catch (Exception) { }
    }

    private void ServerPlayersText_PointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var props = e.GetCurrentPoint(this).Properties;
        // Only a left click opens the list, and never during an update.
        if (!props.IsLeftButtonPressed || UpdatePanel.IsVisible) return;
        ServerOverviewPanel.IsVisible = false;
        OnlinePlayersPanel.IsVisible = true;
        OnlinePlayersRows.Children.Clear();
        ShowOnlinePlayersMessage("Загрузка игроков...");
        _ = RefreshOnlinePlayersAsync();
        // Marked handled so the press does not bubble to parent controls.
        e.Handled = true;
    }

    private void BackToStats_Click(object? sender, RoutedEventArgs e)
    {
        // Cancels whatever load the token source currently tracks, so a late result does not fill
        // the hidden list.
        _onlinePlayersCts?.Cancel();
        OnlinePlayersPanel.IsVisible = false;
        ServerOverviewPanel.IsVisible = true;
    }

    private void RefreshOnlinePlayers_Click(object? sender, RoutedEventArgs e)
    {
        // Ignored when the list panel is not shown.
        if (OnlinePlayersPanel.IsVisible)
            _ = RefreshOnlinePlayersAsync();
    }

    private void ShowOnlinePlayersMessage(string message)
    {
        OnlinePlayersMessage.Text = message;
        OnlinePlayersMessage.IsVisible = true;
    }
}
