/*
 * Fetches two JSON feeds over HTTP and turns them into cards in an Avalonia window: an optional
 * highlighted weekend-event card and a list of event cards. The constructor starts both loads
 * without awaiting them, so the window opens before any data arrives and the two requests run
 * independently. Each loader builds its controls and then adds them to named panels through the UI
 * dispatcher. Both requests share one static HttpClient. Weekend-event failures are swallowed
 * silently, while list failures rewrite the LoadingText message. The title bar handler and close
 * button provide window dragging and closing.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace Qualarex.Launcher;

public partial class EventsWindow : Window
{
    /// <summary>
    /// Static, so every window instance shares this client; a request slower than 15 seconds
    /// throws, and the loaders' catch blocks absorb that.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public EventsWindow()
    {
        // Must run before the loaders start, because they reach WeekendEventPanel,
        // WeekendEventSection, EventsListPanel and LoadingText, which are only populated here.
        InitializeComponent();
        // The returned Task is discarded; every exception is caught inside the method, so nothing
        // surfaces here.
        LoadWeekendEventAsync();
        LoadEventsAsync();
    }

    /// <summary>
    /// Looks the key up in the running application's resources and uses the result only if it is an
    /// IBrush; otherwise it parses the fallback hex into a new SolidColorBrush. The default
    /// fallback has alpha 00, so it is fully transparent. For example, GetBrush("AccentBrush",
    /// "#5aa9e6") gives the theme brush if one is defined, else that blue.
    /// </summary>
    private static IBrush GetBrush(string key, string fallback = "#00000000")
    {
        if (Avalonia.Application.Current != null && Avalonia.Application.Current.TryFindResource(key, out var found) && found is IBrush brush)
            return brush;

        return new SolidColorBrush(Color.Parse(fallback));
    }

    private async Task LoadWeekendEventAsync()
    {
        try
        {
            // The Unix-seconds query value makes the URL differ from second to second, so earlier
            // cached responses are not reused; two calls within the same second produce the same
            // URL.
            var url = $"https://game-server.example/api/event_weekend.php?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using var response = await _http.GetAsync(url);
            // On a non-success status the section simply stays hidden, with no message.
            if (!response.IsSuccessStatusCode) return;

            var json = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            // Only a JSON true shows the card; a missing property, false, the string "true" or the
            // number 1 all leave the section hidden.
            if (!root.TryGetProperty("active", out var active) || active.ValueKind != JsonValueKind.True)
                return;

            // A missing or null value becomes an empty string. A non-string value makes GetString
            // throw, which the outer catch absorbs, so no card is shown.
            var title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
            var description = root.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "";
            var dateRange = root.TryGetProperty("dateRange", out var dr) ? dr.GetString() ?? "" : "";

            // The colours here are fixed hex values rather than theme lookups; only the optional
            // date and description lines use GetBrush.
            var card = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#2a2a1a")),
                BorderBrush = new SolidColorBrush(Color.Parse("#ffd700")),
                BorderThickness = new Avalonia.Thickness(2),
                CornerRadius = new Avalonia.CornerRadius(8),
                Padding = new Avalonia.Thickness(16),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new Border
                        {
                            Background = new SolidColorBrush(Color.Parse("#ffd700")),
                            CornerRadius = new Avalonia.CornerRadius(4),
                            Padding = new Avalonia.Thickness(8, 2, 8, 2),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                            Child = new TextBlock
                            {
                                Text = "АКТИВНОЕ СОБЫТИЕ",
                                FontSize = 10,
                                FontWeight = Avalonia.Media.FontWeight.Bold,
                                Foreground = new SolidColorBrush(Color.Parse("#1a1d23"))
                            }
                        },
                        new TextBlock
                        {
                            Text = title,
                            FontWeight = Avalonia.Media.FontWeight.Bold,
                            FontSize = 16,
                            Foreground = new SolidColorBrush(Color.Parse("#ffd700")),
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap
                        }
                    }
                }
            };

            // The cast holds because Child was just set to a StackPanel. Optional lines are
            // appended after it, giving the order badge, title, date range, description.
            var panel = (StackPanel)card.Child;

            if (!string.IsNullOrEmpty(dateRange))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = dateRange,
                    FontSize = 12,
                    Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Margin = new Avalonia.Thickness(0, 4, 0, 4)
                });
            }

            if (!string.IsNullOrEmpty(description))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = description,
                    FontSize = 13,
                    Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });
            }

            // Clearing first means a repeated load replaces the card instead of stacking another;
            // the section becomes visible only once a card exists.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                WeekendEventPanel.Children.Clear();
                WeekendEventPanel.Children.Add(card);
                WeekendEventSection.IsVisible = true;
            });
        }
        catch { }
    }

    /// <summary>
    /// Declared async void, so the caller cannot await it; all awaited work sits inside the try.
    /// </summary>
    private async void LoadEventsAsync()
    {
        try
        {
            var url = $"https://game-server.example/api/get_events.php?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using var response = await _http.GetAsync(url);

            if (response.IsSuccessStatusCode)
            {
                var json = await response.Content.ReadAsStringAsync();
                // A malformed body throws here, before the panel is cleared, which decides the
                // message chosen in the catch below.
                var events = JsonSerializer.Deserialize<JsonElement>(json);

                // Clear loading text
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // This also removes LoadingText, which is what the catch block tests for
                    // later.
                    EventsListPanel.Children.Clear();
                });

                // A non-array root, such as an object, and an empty array both lead to the "no
                // events" message.
                if (events.ValueKind == JsonValueKind.Array && events.GetArrayLength() > 0)
                {
                    foreach (var ev in events.EnumerateArray())
                    {
                        // Only a missing title gets the placeholder; a title present as JSON null
                        // yields null text.
                        var titleStr = ev.TryGetProperty("title", out var t) ? t.GetString() : "Без названия";
                        var desc = ev.TryGetProperty("description", out var d) ? d.GetString() : "";
                        var start = ev.TryGetProperty("startDate", out var s) ? s.GetString() : "";
                        var end = ev.TryGetProperty("endDate", out var e) ? e.GetString() : "";
                        var type = ev.TryGetProperty("type", out var typeProperty) ? typeProperty.GetString() : "";

                        var card = new Border
                        {
                            Background = GetBrush("BgSectionBrush", "#252a33"),
                            BorderBrush = GetBrush("BorderSoftBrush", "#2f3540"),
                            BorderThickness = new Avalonia.Thickness(1),
                            CornerRadius = new Avalonia.CornerRadius(8),
                            Padding = new Avalonia.Thickness(16),
                            Child = new StackPanel
                            {
                                Spacing = 5,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = titleStr,
                                        FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                        FontSize = 16,
                                        Foreground = GetBrush("AccentBrush", "#5aa9e6"),
                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                                    },
                                    new TextBlock
                                    {
                                        Text = $"Тип: {type} | {start} — {end}",
                                        Foreground = GetBrush("TextMutedBrush", "#8a919c"),
                                        FontSize = 12
                                    },
                                    new TextBlock
                                    {
                                        Text = desc,
                                        Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"),
                                        TextWrapping = Avalonia.Media.TextWrapping.Wrap
                                    }
                                }
                            }
                        };

                        // Each card goes through its own dispatcher call, so cards appear one at a
                        // time in array order.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            EventsListPanel.Children.Add(card);
                        });
                    }
                }
                else
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        EventsListPanel.Children.Add(new TextBlock
                        {
                            Text = "Событий пока нет.",
                            Foreground = GetBrush("TextMutedBrush", "#8a919c"),
                            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                            Margin = new Avalonia.Thickness(0, 30, 0, 0)
                        });
                    });
                }
            }
            else
            {
                // The panel was never cleared on this path, so LoadingText is still shown and only
                // its text changes.
                LoadingText.Text = "Не удалось загрузить события. Ошибка сервера.";
            }
        }
        catch (Exception)
        {
            // If the failure happened before the panel was cleared (network error, timeout,
            // invalid JSON), LoadingText is still a child and gets the connection message. If it
            // happened afterwards, for example a non-string field in an event, LoadingText gets
            // the server-error text and is re-added below any cards already shown.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (EventsListPanel.Children.Contains(LoadingText))
                {
                    LoadingText.Text = "Не удалось загрузить события. Нет соединения.";
                }
                else
                {
                    LoadingText.Text = "Не удалось загрузить события. Ошибка сервера.";
                    EventsListPanel.Children.Add(LoadingText);
                }
            });
        }
    }

    private void TitleBar_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only a left-button press starts a drag; BeginMoveDrag lets the window be moved by
        // dragging this element.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        // Closing also ends the window's use of any loads still running, which finish against
        // detached controls.
        Close();
    }
}
