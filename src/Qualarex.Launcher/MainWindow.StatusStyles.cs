/*
 * Holds the shared colors and lookup tables for status display, plus the close-button handler. The
 * handler stops timers, cancels pending work, disposes the portal HTTP client, then shuts down the
 * desktop application.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Cache;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Qualarex.Core.Http;
using Avalonia.Threading;

namespace Qualarex.Launcher
{
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan MaxBeatTimeAge = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Each brush is built once for the type and shared by every window, so the hex colors are
        /// not parsed again.
        /// </summary>
        private static readonly IBrush OnlineBrush = new SolidColorBrush(Color.Parse("#5ec27a"));
        private static readonly IBrush OfflineBrush = new SolidColorBrush(Color.Parse("#e05c5c"));
        private static readonly IBrush NoLinkBrush = new SolidColorBrush(Color.Parse("#8a5cc7"));
        private static readonly IBrush DiscordOnBrush = new SolidColorBrush(Color.Parse("#5aa9e6"));
        private static readonly IBrush DiscordOffBrush = new SolidColorBrush(Color.Parse("#8a919c"));
        /// <summary>
        /// The set ignores case, so "viridia" matches "VIRIDIA".
        /// </summary>
        private static readonly HashSet<string> KnownSectionIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "VIRIDIA",
            "GREENILL",
            "SKYLY",
            "BLUEFULL",
            "PURPLENUM",
            "PINKAL",
            "REDRIA",
            "ORAN",
            "YELLOWBOZE",
            "WHITILL",
        };
        /// <summary>
        /// The cache ignores case in its keys, and a key can hold null, which differs from a
        /// missing key.
        /// </summary>
        private static readonly Dictionary<string, Bitmap?> SectionIdIcons = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The null-conditional calls skip any timer, token source or client never created, so
        /// closing early does not throw.
        /// </summary>
        private void CloseButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _statsTimer?.Stop();
            _beatTimeTimer?.Stop();
            _onlinePlayersCts?.Cancel();
            _autoHideUpdateTimer?.Stop();
            _updateCts?.Cancel();
            _portalHttp?.Dispose();
            // Shutdown happens only under the classic desktop lifetime; otherwise the handler just
            // stops work.
            if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.Shutdown();
            }
        }
    }
}
