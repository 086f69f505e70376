/*
 * Shows a modal editor that assigns per-item map colours, working on a private copy of the
 * incoming code-to-ARGB dictionary. The list is rebuilt by RefreshItems from the catalog plus any
 * assigned codes missing from it, then filtered by the search text and sorted by code. Picking a
 * row fills the HEX box and picker. The assign and reset buttons then edit the copy under the
 * lowercased code typed in the HEX box and rebuild the list. Applying closes the window with a new
 * dictionary as its result, while cancelling closes it with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Qualarex.Core.Configuration;
using Qualarex.Launcher.Controls;

namespace Qualarex.Launcher;

/// <summary>Модальный редактор каталога предметов и индивидуальных цветов.</summary>
public sealed class LootColorEditorWindow : Window
{
    /// <summary>
    /// Ordinal copy of the caller's colours; only the assign and reset buttons change it, and it is
    /// the sole source of assigned colours shown in the list.
    /// </summary>
    private readonly Dictionary<string, uint> _colors;
    /// <summary>
    /// Catalog entries are copied once, when the window is created.
    /// </summary>
    private readonly List<LootItemEntry> _catalog = LootItemCatalog.Entries.ToList();
    private readonly ComboBox _language;
    private readonly TextBox _search;
    private readonly TextBox _hex;
    private readonly ListBox _list;
    private readonly CompactColorPicker _picker;
    private readonly TextBlock _status, _selection;
    /// <summary>
    /// Set while RefreshItems swaps the list source, so the list's selection handler ignores the
    /// selection changes this causes.
    /// </summary>
    private bool _refreshing;

    /// <summary>
    /// Index 1 maps to "en"; any other index, including -1 for no selection, maps to "ru".
    /// </summary>
    public string SelectedLanguage => _language.SelectedIndex == 1 ? "en" : "ru";

    public LootColorEditorWindow(IReadOnlyDictionary<string, uint> colors, string language)
    {
        // Keys are compared ordinally, so case matters; codes entered through the HEX box are
        // lowercased before lookup.
        _colors = colors.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        Title = "Лакония — цвета предметов на карте";
        Width = 820;
        Height = 690;
        MinWidth = 660;
        MinHeight = 530;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Any language value other than exactly "en" starts with Russian selected.
        _language = new ComboBox { Items = { new ComboBoxItem { Content = "Русский" }, new ComboBoxItem { Content = "English" } }, SelectedIndex = language == "en" ? 1 : 0, MinWidth = 132 };
        _search = new TextBox { Watermark = "Название на русском/английском или HEX-код", HorizontalAlignment = HorizontalAlignment.Stretch };
        _hex = new TextBox { Watermark = "Например, 00AC00", MaxLength = 6, MinWidth = 118, Width = 118 };
        _picker = new CompactColorPicker { Color = Color.FromArgb(255, 255, 170, 0) };
        // Rows are built in code by BuildListRow, which also handles a null item.
        _list = new ListBox { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, ItemTemplate = new FuncDataTemplate<ItemRow>((item, _) => BuildListRow(item!)) };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _selection = new TextBlock { Text = "Выбери предмет или введи шесть HEX-символов.", TextWrapping = TextWrapping.Wrap };

        // Rows hold, in order, the intro text, search bar, list, status line, editor controls and
        // footer.
        var root = new Grid { RowDefinitions = new("Auto,Auto,*,Auto,Auto,Auto"), Margin = new(16) };
        root.Children.Add(new TextBlock { Text = "Персональные цвета точек предметов на миникарте. Поиск работает на обоих языках.\nНеназначенные предметы используют стандартные цвета. Изменения вступят в силу после перезапуска игры.", TextWrapping = TextWrapping.Wrap });
        var searchRow = new Grid { ColumnDefinitions = new("*,Auto") };
        searchRow.Children.Add(_search);
        var languagePanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new(12, 0, 0, 0) };
        languagePanel.Children.Add(new TextBlock { Text = "Язык:", VerticalAlignment = VerticalAlignment.Center });
        languagePanel.Children.Add(_language);
        Grid.SetColumn(languagePanel, 1);
        searchRow.Children.Add(languagePanel);
        Grid.SetRow(searchRow, 1);
        root.Children.Add(searchRow);

        var grid = new Grid { RowDefinitions = new("Auto,*") };
        // These column widths match the row grid in BuildListRow, so the header lines up with the
        // list columns.
        var header = new Grid { ColumnDefinitions = new("86,*,162") };
        header.Children.Add(new TextBlock { Text = "HEX", FontWeight = FontWeight.SemiBold });
        var name = new TextBlock { Text = "Название", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(name, 1);
        header.Children.Add(name);
        var assigned = new TextBlock { Text = "Назначенный цвет", FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(assigned, 2);
        header.Children.Add(assigned);
        grid.Children.Add(header);
        Grid.SetRow(_list, 1);
        grid.Children.Add(_list);
        Grid.SetRow(grid, 2);
        root.Children.Add(grid);

        Grid.SetRow(_status, 3);
        root.Children.Add(_status);
        var editor = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        editor.Children.Add(new TextBlock { Text = "HEX:", VerticalAlignment = VerticalAlignment.Center });
        editor.Children.Add(_hex);
        editor.Children.Add(new TextBlock { Text = "Цвет:", VerticalAlignment = VerticalAlignment.Center });
        editor.Children.Add(_picker);
        var apply = new Button { Content = "Назначить", Padding = new(10, 5) };
        var reset = new Button { Content = "Сбросить цвет", Padding = new(10, 5) };
        apply.Click += (_, _) => SetSelectedColor();
        reset.Click += (_, _) => RemoveSelectedColor();
        editor.Children.Add(apply);
        editor.Children.Add(reset);
        Grid.SetRow(editor, 4);
        root.Children.Add(editor);

        var footer = new Grid { ColumnDefinitions = new("*,Auto,Auto") };
        footer.Children.Add(_selection);
        var ok = new Button { Content = "Применить", MinWidth = 116, Padding = new(12, 7) };
        var cancel = new Button { Content = "Отмена", MinWidth = 100, Padding = new(12, 7) };
        // The result is a fresh ordinal dictionary, and cancelling returns null, so the caller can
        // tell apply from cancel.
        ok.Click += (_, _) => Close(new Dictionary<string, uint>(_colors, StringComparer.Ordinal));
        cancel.Click += (_, _) => Close(null);
        ok.Margin = new(10, 0, 0, 0); cancel.Margin = new(10, 0, 0, 0);
        Grid.SetColumn(ok, 1); Grid.SetColumn(cancel, 2);
        footer.Children.Add(ok); footer.Children.Add(cancel);
        Grid.SetRow(footer, 5);
        root.Children.Add(footer);
        Content = root;

        _search.TextChanged += (_, _) => RefreshItems();
        _language.SelectionChanged += (_, _) => RefreshItems();
        _list.SelectionChanged += (_, _) =>
        {
            // Skips selection changes raised during a rebuild or a cleared selection, so the HEX
            // box and picker keep their values.
            if (_refreshing || _list.SelectedItem is not ItemRow row) return;
            _hex.Text = row.Code.ToUpperInvariant();
            // A row with no assigned colour leaves the picker on whatever colour it last had.
            if (row.Color is { } argb) _picker.Color = FromArgb(argb);
            _selection.Text = $"{row.Name} · {row.Code.ToUpperInvariant()}";
        };
        RefreshItems();
    }

    private static Control BuildListRow(ItemRow row)
    {
        if (row is null) return new TextBlock();
        var panel = new Grid { ColumnDefinitions = new("86,*,162"), Margin = new(3, 4) };
        var code = new TextBlock { Text = row.Code.ToUpperInvariant(), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(code);
        var label = new TextBlock { Text = row.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0) };
        Grid.SetColumn(label, 1);
        panel.Children.Add(label);
        var color = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        if (row.Color is { } argb)
        {
            color.Children.Add(new Border { Width = 22, Height = 18, Background = new SolidColorBrush(FromArgb(argb)), BorderBrush = Brushes.Gray, BorderThickness = new(1), CornerRadius = new(3) });
            // X8 includes alpha, e.g. 0xFF00AC00 shows as "FF00AC00".
            color.Children.Add(new TextBlock { Text = argb.ToString("X8"), VerticalAlignment = VerticalAlignment.Center });
        }
        else color.Children.Add(new TextBlock { Text = "Стандартный", VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(color, 2);
        panel.Children.Add(color);
        return panel;
    }

    private void RefreshItems()
    {
        if (_list is null) return;
        // The selected code is remembered so the same item can be reselected after the rebuild.
        var current = (_list.SelectedItem as ItemRow)?.Code ?? string.Empty;
        var query = (_search.Text ?? string.Empty).Trim();
        var russian = SelectedLanguage == "ru";
        // Each row takes its display name in the chosen language and its colour from _colors, or
        // null if the code has no colour.
        var rows = _catalog.Select(entry => new ItemRow { Code = entry.Code, Name = entry.Name(russian), Color = _colors.TryGetValue(entry.Code, out var argb) ? argb : null }).ToList();
        var known = new HashSet<string>(rows.Select(row => row.Code), StringComparer.Ordinal);
        // Assigned codes not in the catalog get extra rows named "HEX" plus the upper-cased code,
        // so they stay visible and editable.
        foreach (var pair in _colors)
            if (known.Add(pair.Key)) rows.Add(new ItemRow { Code = pair.Key, Name = $"HEX {pair.Key.ToUpperInvariant()}", Color = pair.Value });
        if (query.Length > 0)
        {
            // A query matches catalog items by code or by either language's name, whatever the
            // display language; extra rows can match only by code.
            var matchingIds = new HashSet<string>(_catalog.Where(entry => entry.Code.Contains(query, StringComparison.OrdinalIgnoreCase) || entry.Russian.Contains(query, StringComparison.OrdinalIgnoreCase) || entry.English.Contains(query, StringComparison.OrdinalIgnoreCase)).Select(entry => entry.Code), StringComparer.Ordinal);
            rows = rows.Where(row => matchingIds.Contains(row.Code) || row.Code.Contains(query, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        // Ordinal sort by code gives a stable order regardless of language or search.
        rows.Sort((a, b) => string.CompareOrdinal(a.Code, b.Code));
        _refreshing = true;
        try
        {
            _list.ItemsSource = rows;
            // If the previously selected code was filtered out, FirstOrDefault yields null and the
            // selection is cleared.
            if (current.Length > 0) _list.SelectedItem = rows.FirstOrDefault(row => row.Code == current);
        }
        finally { _refreshing = false; }
        // "Shown" counts rows after filtering, so it can exceed the catalog count when extra
        // assigned codes are present.
        _status.Text = $"Показано: {rows.Count} | В каталоге: {_catalog.Count} | Индивидуальных цветов: {_colors.Count}";
    }

    private bool TryGetSelectedCode(out string code)
    {
        // Input is trimmed and lowercased, e.g. " 00AC00 " becomes "00ac00", and that form is
        // checked by LootItemCatalog.IsItemCode and used as the key.
        code = (_hex.Text ?? string.Empty).Trim().ToLowerInvariant();
        if (LootItemCatalog.IsItemCode(code)) return true;
        _selection.Text = "Нужен HEX-код предмета из шести символов (например, 00AC00).";
        return false;
    }

    private void SetSelectedColor()
    {
        if (!TryGetSelectedCode(out var code)) return;
        // At most 5000 distinct codes can hold colours; a code already in the map can still be
        // recoloured at the limit.
        if (_colors.Count >= 5000 && !_colors.ContainsKey(code)) { _selection.Text = "Лимит: 5000 индивидуальных правил."; return; }
        // The picker's alpha is stored too, as the top byte of the value.
        _colors[code] = ToArgb(_picker.Color);
        _selection.Text = $"Цвет для {code.ToUpperInvariant()} назначен. Сохрани изменения в настройках лаунчера.";
        RefreshItems();
    }

    private void RemoveSelectedColor()
    {
        if (!TryGetSelectedCode(out var code)) return;
        // Removing a code that has no colour changes nothing, but the message and rebuild still
        // run.
        _colors.Remove(code);
        _selection.Text = $"Для {code.ToUpperInvariant()} восстановлен стандартный цвет.";
        RefreshItems();
    }

    /// <summary>
    /// Splits ARGB by shifts, e.g. 0xFF00AC00 gives A=255, R=0, G=172, B=0.
    /// </summary>
    private static Color FromArgb(uint argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    /// <summary>
    /// Inverse of FromArgb, packing alpha into the top byte and blue into the lowest.
    /// </summary>
    private static uint ToArgb(Color color) => ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;

    /// <summary>
    /// One list row, created anew on each rebuild; rows are matched by Code, not by reference.
    /// </summary>
    private sealed class ItemRow
    {
        public required string Code { get; init; }
        public required string Name { get; init; }
        /// <summary>
        /// Null means the item has no assigned colour and keeps its default.
        /// </summary>
        public uint? Color { get; init; }
    }
}
