/*
 * Shows a portal window that lists the signed-in account's characters, loads the selected
 * character's details, and lets the user send chat text and server commands as that character.
 * Loading starts from the service-taking constructor, which fills the list. Selecting a row
 * fetches details and rebuilds the right-hand panel in code. Buttons, dropdowns and the chat box
 * all go through the chat service, and each acts only while the stored details say the character
 * is online. The fields _selected and _selectedDetails are the shared state that every handler
 * reads at the moment it runs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Qualarex.Core.Models;
using Qualarex.Core.Services;

namespace Qualarex.Launcher;

public partial class PortalWindow : Window
{
    /// <summary>
    /// Assigned only by the three-argument constructor; the parameterless constructor leaves the
    /// three services unset.
    /// </summary>
    private readonly AuthService _auth = null!;
    private readonly ProfileService _profile = null!;
    private readonly ChatService _chat = null!;
    /// <summary>
    /// Cache of the last loaded summaries. It is cleared and refilled on each load, and every list
    /// row's Tag points at one of these objects.
    /// </summary>
    private readonly List<CharacterSummary> _characters = new();
    /// <summary>
    /// Summary of the currently selected row. The selection handler compares it by reference after
    /// its await to detect that the user has moved on.
    /// </summary>
    private CharacterSummary? _selected;
    /// <summary>
    /// Static, so every window instance shares the same two status-dot brushes instead of building
    /// new ones per row.
    /// </summary>
    private static readonly IBrush OnlineBrush = new SolidColorBrush(Color.Parse("#5ec27a"));
    private static readonly IBrush OfflineBrush = new SolidColorBrush(Color.Parse("#e05c5c"));
    /// <summary>
    /// Details of the selected character, or null while they are loading or none is selected. A
    /// non-null value with Online set is the single gate for chat, command buttons, command
    /// dropdowns and bank switching.
    /// </summary>
    private CharacterDetails? _selectedDetails;

    public PortalWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to this() so InitializeComponent creates the named controls before the load touches
    /// them. The load runs without being awaited, and LoadCharactersAsync catches its own failures.
    /// </summary>
    public PortalWindow(AuthService auth, ProfileService profile, ChatService chat) : this()
    {
        _auth = auth;
        _profile = profile;
        _chat = chat;
        _ = LoadCharactersAsync();
    }

    /// <summary>
    /// Resolves a themed brush from application resources. It falls back to a new brush parsed from
    /// the fallback colour when there is no Application, the key is missing, or the resource is not
    /// a brush. The default fallback is fully transparent.
    /// </summary>
    private static IBrush GetBrush(string key, string fallback = "#00000000")
    {
        if (Application.Current is not null &&
            Application.Current.TryFindResource(key, out var res) &&
            res is IBrush brush)
            return brush;
        return new SolidColorBrush(Color.Parse(fallback));
    }

    /// <summary>
    /// Resets the list to a loading state, fetches summaries and rebuilds the rows. On an
    /// InvalidOperationException the window closes. Any other exception leaves the error message
    /// showing. The finally block restores visibility in every case.
    /// </summary>
    private async Task LoadCharactersAsync()
    {
        LoadingText.Text = "Загрузка...";
        LoadingText.IsVisible = true;
        CharactersList.IsVisible = false;
        // Detaching ItemsSource before clearing keeps the list from showing rows whose Tags
        // reference summaries that are about to be discarded.
        CharactersList.ItemsSource = null;
        _characters.Clear();
        var failed = false;

        try
        {
            var list = await _profile.GetCharactersAsync();
            _characters.AddRange(list);
            RebuildCharactersList();
        }
        catch (InvalidOperationException)
        {
            // Only this exception type closes the window. The finally block still runs afterwards
            // with failed left false.
            Close();
        }
        catch (Exception)
        {
            LoadingText.Text = "Не удалось загрузить персонажей.";
            failed = true;
        }
        finally
        {
            // The loading text stays visible only when it holds the error message; after success
            // or a close it is hidden.
            LoadingText.IsVisible = failed;
            CharactersList.IsVisible = true;
        }
    }

    /// <summary>
    /// Builds one ListBoxItem per cached summary. Each row is a two-column grid with a status dot
    /// and two text lines, and its Tag holds the summary so the selection handler can recover it.
    /// </summary>
    private void RebuildCharactersList()
    {
        var items = new List<ListBoxItem>();
        foreach (var c in _characters)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });

            var dot = new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = c.Online ? OnlineBrush : OfflineBrush,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(dot, 0);
            grid.Children.Add(dot);

            var stack = new StackPanel { Spacing = 1 };
            stack.Children.Add(new TextBlock
            {
                Text = c.Name,
                FontSize = 13,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = GetBrush("TextPrimaryBrush", "#d5dae1")
            });
            // Second line reads class, level and section, for example Level 42 gives "Lv.42"
            // between the separators.
            stack.Children.Add(new TextBlock
            {
                Text = $"{c.Class} · Lv.{c.Level} · {c.SectionId}",
                FontSize = 11,
                Foreground = GetBrush("TextMutedBrush", "#8a919c")
            });
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);

            items.Add(new ListBoxItem { Content = grid, Tag = c });
        }
        CharactersList.ItemsSource = items;
        // Selecting the first row raises SelectionChanged, which starts the details load for that
        // character. With no rows, nothing is selected.
        if (items.Count > 0) CharactersList.SelectedIndex = 0;
    }

    /// <summary>
    /// State is reset before the await so the panel shows the loading placeholder and chat is
    /// disabled at once, instead of keeping the previous character's data while the request runs.
    /// </summary>
    private async void CharactersList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        var item = CharactersList.SelectedItem as ListBoxItem;
        // A null selection happens when the list is cleared or emptied. The panel then shows the
        // "choose a character" prompt.
        if (item?.Tag is not CharacterSummary sel)
        {
            _selected = null;
            _selectedDetails = null;
            RebuildDetails(null);
            UpdateChatState();
            return;
        }
        _selected = sel;
        _selectedDetails = null;
        RebuildDetails(null);
        UpdateChatState();

        try
        {
            var details = await _profile.GetCharacterAsync(sel.Slot);
            // Drops stale responses. If the user picks B while A's details are in flight, A's
            // result arrives with _selected already set to B and is ignored.
            if (_selected != sel) return;
            _selectedDetails = details;
            RebuildDetails(details);
            UpdateChatState();
        }
        catch (Exception)
        {
            // After RebuildDetails(null), the first child is the placeholder TextBlock, so the
            // error text replaces "loading" only if this selection is still current.
            if (_selected == sel && DetailsPanel.Children[0] is TextBlock placeholder)
                placeholder.Text = "Не удалось загрузить персонажа.";
        }
    }

    /// <summary>
    /// Clears and refills the details panel. A null argument produces a single placeholder whose
    /// text depends on _selected, so callers must set _selected before calling. Otherwise it adds
    /// the header, status, stats, materials, inventory, bank switcher and commands.
    /// </summary>
    private void RebuildDetails(CharacterDetails? d)
    {
        DetailsPanel.Children.Clear();
        if (d is null)
        {
            DetailsPanel.Children.Add(new TextBlock
            {
                Text = _selected is null ? "Выберите персонажа слева" : "Загрузка...",
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Foreground = GetBrush("TextMutedBrush", "#8a919c"),
                FontSize = 13,
                Margin = new Thickness(0, 80, 0, 0)
            });
            return;
        }

        DetailsPanel.Children.Add(new TextBlock { Text = d.Name, FontSize = 20, FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = GetBrush("TextPrimaryBrush", "#d5dae1") });
        DetailsPanel.Children.Add(new TextBlock { Text = $"{d.Class} · Lv.{d.Level} · {d.SectionId}", FontSize = 12, Foreground = GetBrush("AccentBrush", "#5aa9e6"), Margin = new Thickness(0, -2, 0, 0) });

        // Online status includes the lobby, or a dash when LobbyId is null. Play time uses one
        // decimal, so 12.34 hours shows as "12.3".
        DetailsPanel.Children.Add(new TextBlock
        {
            Text = d.Online ? $"В игре (лобби {d.LobbyId?.ToString() ?? "—"}) · Время: {d.PlayTimeHours:F1} ч" : $"Не в игре · Время: {d.PlayTimeHours:F1} ч",
            FontSize = 11,
            Foreground = d.Online ? OnlineBrush : GetBrush("TextMutedBrush", "#8a919c"),
            Margin = new Thickness(0, 2, 0, 0)
        });

        AddSectionHeader("СТАТЫ");
        DetailsPanel.Children.Add(new TextBlock { Text = $"ATP {d.Stats.Atp} · DFP {d.Stats.Dfp} · MST {d.Stats.Mst} · ATA {d.Stats.Ata}", FontSize = 12, Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        DetailsPanel.Children.Add(new TextBlock { Text = $"EVP {d.Stats.Evp} · LCK {d.Stats.Lck} · HP {d.Stats.Hp}", FontSize = 12, Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        AddSectionHeader("МАТЕРИАЛЫ");
        DetailsPanel.Children.Add(new TextBlock { Text = $"HP {d.Mats.Hp} · TP {d.Mats.Tp} · Power {d.Mats.Power} · Mind {d.Mats.Mind}", FontSize = 12, Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        DetailsPanel.Children.Add(new TextBlock { Text = $"Evade {d.Mats.Evade} · Def {d.Mats.Def} · Luck {d.Mats.Luck}", FontSize = 12, Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"), TextWrapping = Avalonia.Media.TextWrapping.Wrap });

        AddSectionHeader("ИНВЕНТАРЬ И БАНК");
        DetailsPanel.Children.Add(new TextBlock
        {
            Text = $"Инвентарь: {d.InventoryCount} · Банк: {d.BankCount} · Месеты: {d.Stats.Meseta}",
            FontSize = 12,
            Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap
        });

        // The bank row is always built but is visible only for online characters. Its handler
        // checks Online again because _selectedDetails can change after the panel was built.
        var bankRow = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0), IsVisible = d.Online };
        var bankCombo = new ComboBox { Width = 180, Height = 28, VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center, PlaceholderText = "Сменить банк..." };
        // Tag "-1" selects the shared bank. Tags 0 to 3 back the items labelled Bank 1 to Bank 4.
        // Tags are strings and are parsed back to int in the handler.
        bankCombo.Items.Add(new ComboBoxItem { Content = "Общий банк", Tag = "-1" });
        for (int i = 0; i < 4; i++)
            bankCombo.Items.Add(new ComboBoxItem { Content = $"Банк {i + 1}", Tag = i.ToString() });
        // Setting SelectedItem to null below raises this event again. That second call returns at
        // the ComboBoxItem check, so no request is sent.
        bankCombo.SelectionChanged += async (_, _) =>
        {
            if (_selectedDetails is null || !_selectedDetails.Online) return;
            if (bankCombo.SelectedItem is not ComboBoxItem sel || sel.Tag is null) return;
            if (!int.TryParse(sel.Tag.ToString(), out var bankId)) return;
            // The combo stays disabled during the request and for two seconds afterwards, so
            // repeated picks cannot send overlapping switches.
            bankCombo.IsEnabled = false;

            var result = await _chat.SwitchBankAsync(_selectedDetails.Name, bankId);
            // The server message is preferred on success and the error on failure; fixed texts
            // cover a null in either.
            ChatHint.Text = result.Success ? (result.Message ?? "Банк переключён.") : (result.Error ?? "Не удалось переключить банк.");

            // Reset visual selection so the placeholder shows again
            bankCombo.SelectedItem = null;

            await Task.Delay(2000);
            bankCombo.IsEnabled = true;
        };
        bankRow.Children.Add(bankCombo);
        DetailsPanel.Children.Add(bankRow);

        AddSectionHeader("КОМАНДЫ");
        // Command controls exist only for online characters; offline ones get an explanatory line
        // instead.
        if (d.Online)
        {
            BuildCommandsSection();
        }
        else
        {
            DetailsPanel.Children.Add(new TextBlock
            {
                Text = "Команды доступны только когда персонаж в игре.",
                FontSize = 11,
                Foreground = GetBrush("TextMutedBrush", "#8a919c"),
                Margin = new Thickness(0, 4, 0, 0)
            });
        }
    }

    /// <summary>
    /// Adds the command controls. Argument-free commands become buttons in two wrapping rows, and
    /// commands with a fixed set of arguments become dropdowns split across a two-column grid.
    /// </summary>
    private void BuildCommandsSection()
    {
        AddSubHeader("Информация");
        var infoRow = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
        AddButton(infoRow, "/ping", "Пинг до сервера");
        AddButton(infoRow, "/si", "Информация о сервере");
        AddButton(infoRow, "/li", "Информация о лобби/игре");
        AddButton(infoRow, "/where", "Этаж и координаты");
        AddButton(infoRow, "/matcount", "Счётчик материалов");
        AddButton(infoRow, "/killcount", "Счётчик убийств");
        AddButton(infoRow, "/what", "Инфо о ближайшем предмете");
        AddButton(infoRow, "/whatobj", "Инфо о ближайшем объекте");
        AddButton(infoRow, "/whatene", "Инфо о точке врага");
        DetailsPanel.Children.Add(infoRow);

        AddSubHeader("Действия");
        var actionRow = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 8) };
        AddButton(actionRow, "/save", "Сохранить персонажа");
        AddButton(actionRow, "/swa", "Автооткрытие дверей (вкл/выкл)");
        AddButton(actionRow, "/announcerares", "Анонсы редких находок (вкл/выкл)");
        AddButton(actionRow, "/persist", "Постоянство игры (вкл/выкл)");
        AddButton(actionRow, "/exit", "Выход (в меню или лобби)");
        DetailsPanel.Children.Add(actionRow);

        // Config dropdowns in 2-column grid
        var configGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0,4,0,8), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        
        // Left column holds notification mode, drop mode and lobby arrow colour; the right column
        // holds material reset, section ID and NPC appearance.
        var configLeft = new StackPanel { Spacing = 8, Margin = new Thickness(0,0,8,0) };
        AddComboSection(configLeft, "Уведомления о предметах", "Выберите режим...", new[]
        {
            ("off",  "/itemnotifs off",  "Выключить уведомления"),
            ("rare", "/itemnotifs rare", "Только редкие предметы"),
            ("on",   "/itemnotifs on",   "Все предметы, кроме Месеты"),
            ("every","/itemnotifs every","Все предметы, включая Месеты"),
        });
        AddComboSection(configLeft, "Режим дропа", "Выберите режим...", new[]
        {
            ("none",      "/dropmode none",      "Ничего не выпадает"),
            ("client",    "/dropmode client",    "Клиентский дроп"),
            ("shared",    "/dropmode shared",    "Общий дроп"),
            ("private",   "/dropmode private",   "Приватный дроп"),
            ("duplicate", "/dropmode duplicate", "Дублирование дропа"),
        });
        AddComboSection(configLeft, "Цвет стрелки в лобби", "Выберите цвет...", new[]
        {
            ("red",    "/arrow red",    "Красный"),
            ("blue",   "/arrow blue",   "Синий"),
            ("green",  "/arrow green",  "Зелёный"),
            ("yellow", "/arrow yellow", "Жёлтый"),
            ("purple", "/arrow purple", "Фиолетовый"),
            ("cyan",   "/arrow cyan",   "Голубой"),
            ("orange", "/arrow orange", "Оранжевый"),
            ("pink",   "/arrow pink",   "Розовый"),
            ("white",  "/arrow white",  "Белый"),
            ("black",  "/arrow black",  "Чёрный"),
        });
        Grid.SetColumn(configLeft, 0);
        configGrid.Children.Add(configLeft);

        var configRight = new StackPanel { Spacing = 8, Margin = new Thickness(8,0,0,0) };
        AddComboSection(configRight, "Сброс материалов", "Выберите тип сброса...", new[]
        {
            ("power",  "/edit mat reset power",  "Сброс материалов силы"),
            ("mind",   "/edit mat reset mind",   "Сброс материалов разума"),
            ("evade",  "/edit mat reset evade",  "Сброс материалов уклонения"),
            ("def",    "/edit mat reset def",    "Сброс материалов защиты"),
            ("luck",   "/edit mat reset luck",   "Сброс материалов удачи"),
            ("hp",     "/edit mat reset hp",     "Сброс материалов HP"),
            ("tp",     "/edit mat reset tp",     "Сброс материалов TP"),
            ("all",    "/edit mat reset all",    "Сброс всех материалов (кроме HP/TP)"),
            ("every",  "/edit mat reset every",  "Сброс всех материалов (включая HP/TP)"),
        });
        AddComboSection(configRight, "Section ID", "Выберите Section ID...", new[]
        {
            ("viridia",    "/edit secid viridia",    "Viridia"),
            ("greenill",   "/edit secid greenill",   "Greenill"),
            ("skyly",      "/edit secid skyly",      "Skyly"),
            ("bluefull",   "/edit secid bluefull",   "Bluefull"),
            ("purplenum",  "/edit secid purplenum",  "Purplenum"),
            ("pinkal",     "/edit secid pinkal",     "Pinkal"),
            ("redria",     "/edit secid redria",     "Redria"),
            ("oran",       "/edit secid oran",       "Oran"),
            ("yellowboze", "/edit secid yellowboze", "Yellowboze"),
            ("whitill",    "/edit secid whitill",    "Whitill"),
        });
        AddComboSection(configRight, "Облик NPC", "Выберите NPC...", new[]
        {
            ("none",    "/edit npc none",    "Убрать облик"),
            ("ninja",   "/edit npc ninja",   "Ninja"),
            ("rico",    "/edit npc rico",    "Rico"),
            ("sonic",   "/edit npc sonic",   "Sonic"),
            ("knuckles","/edit npc knuckles","Knuckles"),
            ("tails",   "/edit npc tails",   "Tails"),
            ("flowen",  "/edit npc flowen",  "Flowen"),
            ("elly",    "/edit npc elly",    "Elly"),
            ("momoka",  "/edit npc momoka",  "Momoka"),
            ("irene",   "/edit npc irene",   "Irene"),
            ("guild",   "/edit npc guild",   "Guild"),
            ("nurse",   "/edit npc nurse",   "Nurse"),
        });
        Grid.SetColumn(configRight, 1);
        configGrid.Children.Add(configRight);

        DetailsPanel.Children.Add(configGrid);
    }

    /// <summary>
    /// Wraps a titled command dropdown in its own small stack, so each dropdown sits under its
    /// header inside the column.
    /// </summary>
    private void AddComboSection(StackPanel parent, string header, string placeholder, (string tag, string command, string description)[] items)
    {
        var sub = new StackPanel { Spacing = 2 };
        sub.Children.Add(new TextBlock { Text = header, FontSize = 11, FontWeight = Avalonia.Media.FontWeight.SemiBold, Foreground = GetBrush("AccentBrush", "#5aa9e6"), Margin = new Thickness(0, 0, 0, 2) });

        var combo = CreateCommandCombo(placeholder, items);

        sub.Children.Add(combo);
        parent.Children.Add(sub);
    }

    private void AddSubHeader(string text)
    {
        DetailsPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            Foreground = GetBrush("AccentBrush", "#5aa9e6"),
            Margin = new Thickness(0, 6, 0, 2)
        });
    }

    /// <summary>
    /// The lambda captures the command string, but the target character is read from
    /// _selectedDetails at click time. A button therefore acts on whichever character is selected
    /// then, and does nothing if that character is not online.
    /// </summary>
    private void AddButton(WrapPanel panel, string command, string tooltip)
    {
        var btn = new Button
        {
            Content = command,
            Height = 28,
            MinWidth = 80,
            Margin = new Thickness(0, 0, 6, 6),
            Padding = new Thickness(10, 0, 10, 0),
            FontSize = 11,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center,
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = GetBrush("BgInputBrush", "#1e2229"),
            Foreground = GetBrush("TextPrimaryBrush", "#d5dae1"),
            BorderBrush = GetBrush("BorderStrongBrush", "#3d4450"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6)
        };
        // The tooltip carries the human description, while the button face shows the raw command
        // text.
        ToolTip.SetTip(btn, tooltip);
        btn.Click += async (_, _) =>
        {
            if (_selectedDetails is null || !_selectedDetails.Online) return;
            btn.IsEnabled = false;
            var result = await _chat.ExecuteCommandAsync(_selectedDetails.Name, command);
            ChatHint.Text = result.Success ? "Команда выполнена." : (result.Error ?? "Не удалось выполнить команду.");
            // One-second cooldown before the button can be clicked again.
            await Task.Delay(1000);
            btn.IsEnabled = true;
        };
        panel.Children.Add(btn);
    }

    /// <summary>
    /// Builds a dropdown whose item Content is the description and whose Tag is the full command
    /// string, for example "/dropmode shared", which is sent as is when the item is picked.
    /// </summary>
    private ComboBox CreateCommandCombo(string placeholder, (string tag, string command, string description)[] items)
    {
        var combo = new ComboBox
        {
            Width = 200,
            Height = 28,
            PlaceholderText = placeholder,
            VerticalContentAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        foreach (var (tag, command, description) in items)
        {
            var comboItem = new ComboBoxItem
            {
                Content = description,
                Tag = command
            };
            combo.Items.Add(comboItem);
        }

        // Resetting SelectedItem to null inside this handler raises SelectionChanged again. The
        // null check on SelectedItem makes that call return without sending anything.
        combo.SelectionChanged += async (_, _) =>
        {
            if (_selectedDetails is null || !_selectedDetails.Online) return;
            if (combo.SelectedItem is not ComboBoxItem item || item.Tag is null) return;
            var command = item.Tag.ToString();
            if (string.IsNullOrEmpty(command)) return;

            combo.IsEnabled = false;
            var result = await _chat.ExecuteCommandAsync(_selectedDetails.Name, command);
            ChatHint.Text = result.Success ? "Команда выполнена." : (result.Error ?? "Не удалось выполнить команду.");

            // Reset visual selection so the placeholder shows again
            combo.SelectedItem = null;
            // Reassigns the placeholder so the prompt shows again once the selection is cleared.
            combo.PlaceholderText = placeholder;

            await Task.Delay(1000);
            combo.IsEnabled = true;
        };

        return combo;
    }

    private void AddSectionHeader(string text)
    {
        DetailsPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = GetBrush("TextMutedBrush", "#8a919c"),
            Margin = new Thickness(0, 8, 0, 2)
        });
    }

    /// <summary>
    /// Chat is enabled only when details are loaded and online. The hint has three states: no
    /// details, online, or offline. It overwrites any result message left by a command.
    /// </summary>
    private void UpdateChatState()
    {
        var canSend = _selectedDetails is not null && _selectedDetails.Online;
        ChatInput.IsEnabled = canSend;
        SendButton.IsEnabled = canSend;
        ChatHint.Text = _selectedDetails is null
            ? "Выберите персонажа"
            : (canSend ? "Персонаж в игре — можно писать" : "Персонаж не в игре");
    }

    private async void SendButton_Click(object? sender, RoutedEventArgs e)
    {
        await SendChatAsync();
    }

    /// <summary>
    /// Marking the key handled stops the text box from processing Enter itself after the message is
    /// sent.
    /// </summary>
    private async void ChatInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await SendChatAsync();
        }
    }

    /// <summary>
    /// Empty or whitespace-only text is ignored. Input and button stay disabled during the send and
    /// for two seconds after.
    /// </summary>
    private async Task SendChatAsync()
    {
        if (_selectedDetails is null || !_selectedDetails.Online) return;
        var text = ChatInput.Text ?? "";
        if (string.IsNullOrWhiteSpace(text)) return;

        SendButton.IsEnabled = false;
        ChatInput.IsEnabled = false;
        var result = await _chat.SendAsync(_selectedDetails.Name, text);
        if (result.Success)
        {
            // The text is cleared only on success, so a failed message stays in the box for
            // another try.
            ChatInput.Text = "";
            ChatHint.Text = "Отправлено.";
        }
        else
        {
            ChatHint.Text = result.Error ?? "Не удалось отправить.";
        }
        await Task.Delay(2000);
        // Re-enables chat from the current state rather than the state at send time, so a
        // character that went offline or was deselected keeps chat disabled.
        UpdateChatState();
    }

    private async void RefreshButton_Click(object? sender, RoutedEventArgs e)
    {
        // Clearing both fields first stops command and chat handlers from acting on the old
        // character while the list reloads.
        _selected = null;
        _selectedDetails = null;
        await LoadCharactersAsync();
    }

    private async void LogoutButton_Click(object? sender, RoutedEventArgs e)
    {
        // A failed logout is ignored, and the window closes either way.
        try { await _auth.LogoutAsync(); }
        catch (Exception) { }
        Close();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press on the title bar starts the window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e) => Close();
}
