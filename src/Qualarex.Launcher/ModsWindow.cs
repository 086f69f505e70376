/*
 * Builds the client mods form in code from Qualarex.ini through QualarexIniService. The
 * constructor loads the file first, then walks the sections. Each Group call starts a panel, and
 * each Bool, Number, Choice, Text or Colour helper adds a control filled from its getter. Every
 * helper also registers a closure in _apply. SaveAsync runs those closures to copy changed values
 * into _ini, checks the resulting shortcuts for clashes, and only then writes the file and closes.
 * Heading, LabeledRow and Footer are internal so SettingsWindow can reuse them.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Qualarex.Core.Configuration;
using Qualarex.Launcher.Controls;

namespace Qualarex.Launcher;

/// <summary>
/// Настройки клиентских модов из Qualarex.ini, по секциям файла. Каждое значение
/// записывается, только если его изменили; перед записью проверяются конфликты клавиш.
/// </summary>
public sealed class ModsWindow : Window
{
    /// <summary>
    /// One instance per window. Setters change only its in-memory values; the disk is touched only
    /// by Save, so closing with Cancel discards all edits.
    /// </summary>
    private readonly QualarexIniService _ini = new();
    /// <summary>
    /// One closure per registered control, in creation order. SaveAsync stops at the first setter
    /// that throws, so that order decides which edits were already copied into _ini.
    /// </summary>
    private readonly List<Action> _apply = new();
    private readonly StackPanel _groups = new() { Spacing = 6, Margin = new(20, 16) };
    /// <summary>
    /// Holds the section panel that the row helpers append to. Group must run before any helper, or
    /// the null-suppressed field is dereferenced.
    /// </summary>
    private StackPanel _group = null!;

    public ModsWindow()
    {
        Title = "Лакония — моды клиента";
        Width = 620;
        Height = 720;
        MinWidth = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Loading has to happen before the controls are built, because every helper reads its
        // initial value through get() right away.
        _ini.Load();

        Group("VOICE", "Голосовой чат");
        Bool("Включён", () => _ini.VoiceEnabled, v => _ini.VoiceEnabled = v);
        Choice("Кодек", ["PCM", "Opus"], () => _ini.VoiceCodec, v => _ini.VoiceCodec = v);
        // The minimum and maximum only limit the NumericUpDown; the ini setter may apply its own
        // range and throw ArgumentException on Save.
        Number("Битрейт Opus", 6000, 510000, () => _ini.VoiceBitrate, v => _ini.VoiceBitrate = v);
        Text("Кнопка PTT", () => _ini.VoicePtt, v => _ini.VoicePtt = v);
        Group("LOGGING", "Журналы");
        Bool("Диагностические журналы", () => _ini.DiagnosticLogsEnabled, v => _ini.DiagnosticLogsEnabled = v);
        Group("EXPANDEDMAP", "Развёрнутая карта");
        Bool("Включена", () => _ini.ExpandedMapEnabled, v => _ini.ExpandedMapEnabled = v);
        Number("Масштаб обзора, %", 10, 100, () => _ini.ExpandedMapOverviewPercent, v => _ini.ExpandedMapOverviewPercent = v);
        Text("Клавиша карты", () => _ini.ExpandedMapHotkeyValue, v => _ini.ExpandedMapHotkeyValue = v);
        Text("Кнопка геймпада", () => _ini.ExpandedMapGamepadHotkeyValue, v => _ini.ExpandedMapGamepadHotkeyValue = v);
        Group("CHATHISTORY", "История чата");
        Bool("Включена", () => _ini.ChatHistoryEnabled, v => _ini.ChatHistoryEnabled = v);
        Text("Клавиша истории чата", () => _ini.ChatHistoryHotkeyValue, v => _ini.ChatHistoryHotkeyValue = v);
        Group("GROUNDLABELS", "Подписи предметов на земле");
        Bool("Включены", () => _ini.GroundLabelsEnabled, v => _ini.GroundLabelsEnabled = v);
        Bool("Месеты", () => _ini.GroundLabelsShowMeseta, v => _ini.GroundLabelsShowMeseta = v);
        Bool("Редкие предметы", () => _ini.GroundLabelsShowRares, v => _ini.GroundLabelsShowRares = v);
        Bool("Оружие", () => _ini.GroundLabelsShowWeapons, v => _ini.GroundLabelsShowWeapons = v);
        Bool("Расходники", () => _ini.GroundLabelsShowTools, v => _ini.GroundLabelsShowTools = v);
        Bool("Броня", () => _ini.GroundLabelsShowArmor, v => _ini.GroundLabelsShowArmor = v);
        Bool("Щиты", () => _ini.GroundLabelsShowShields, v => _ini.GroundLabelsShowShields = v);
        Bool("Юниты", () => _ini.GroundLabelsShowUnits, v => _ini.GroundLabelsShowUnits = v);
        Bool("Маги", () => _ini.GroundLabelsShowMags, v => _ini.GroundLabelsShowMags = v);
        Number("Дальность", 100, 1000, () => _ini.GroundLabelsMaxDistance, v => _ini.GroundLabelsMaxDistance = v);
        Group("SMARTLIST", "Умные списки");
        Bool("Включены", () => _ini.SmartListsEnabled, v => _ini.SmartListsEnabled = v);
        Group("CLIENTPATCHES", "Патчи клиента");
        Bool("Альтернативная палитра (Ctrl+цифра)", () => _ini.AlternatePalette, v => _ini.AlternatePalette = v);
        Bool("Быстрый телепорт", () => _ini.FastWarp, v => _ini.FastWarp = v);
        Bool("Пропуск заставки", () => _ini.SkipIntro, v => _ini.SkipIntro = v);
        Bool("Редкие нельзя продать", () => _ini.UnsellableRares, v => _ini.UnsellableRares = v);
        Bool("Без отключения при бездействии", () => _ini.DisableIdleDisconnect, v => _ini.DisableIdleDisconnect = v);
        Bool("Дальность прорисовки", () => _ini.DrawDistance, v => _ini.DrawDistance = v);
        Bool("Звук голодного мага", () => _ini.HungryMagSound, v => _ini.HungryMagSound = v);
        Bool("Быстрый теккер", () => _ini.FastTekker, v => _ini.FastTekker = v);
        Bool("Подбор предметов", () => _ini.ItemPickup, v => _ini.ItemPickup = v);
        Group("PATCHPACK", "Набор патчей");
        Bool("Умный сон (меньше нагрузка на CPU)", () => _ini.SmartSleepEnabled, v => _ini.SmartSleepEnabled = v);
        Bool("Больше слотов персонажей", () => _ini.MoreSaveSlotsEnabled, v => _ini.MoreSaveSlotsEnabled = v);
        Number("Число слотов", 4, 127, () => _ini.MoreSaveSlotsCount, v => _ini.MoreSaveSlotsCount = v);
        Group("FREECAM", "Фоторежим");
        Bool("Включён (Ctrl+C)", () => _ini.PhotoModeEnabled, v => _ini.PhotoModeEnabled = v);
        Number("Скорость полёта", 20, 2000, () => _ini.PhotoFlySpeed, v => _ini.PhotoFlySpeed = v);
        Number("Чувствительность мыши", 5, 200, () => _ini.PhotoMouseSensitivity, v => _ini.PhotoMouseSensitivity = v);
        Bool("Орбитальная камера", () => _ini.OrbitEnabled, v => _ini.OrbitEnabled = v);
        Number("Поворот орбиты, °", 0, 360, () => _ini.OrbitMaxYawDegrees, v => _ini.OrbitMaxYawDegrees = v);
        Number("Чувствительность орбиты", 10, 300, () => _ini.OrbitSensitivity, v => _ini.OrbitSensitivity = v);
        Number("Возврат орбиты, мс", 0, 3000, () => _ini.OrbitReturnDelayMs, v => _ini.OrbitReturnDelayMs = v);
        Bool("Инверсия орбиты по Y", () => _ini.OrbitInvertY, v => _ini.OrbitInvertY = v);
        Group("HUD", "Интерфейс");
        Bool("Скрытие HUD (Ctrl+H)", () => _ini.AllowHideHudHotkey, v => _ini.AllowHideHudHotkey = v);
        Group("VOLUME", "Громкость");
        Number("Музыка", 0, 10, () => _ini.BgmVolume, v => _ini.BgmVolume = v);
        Number("Эффекты", 0, 10, () => _ini.SfxVolume, v => _ini.SfxVolume = v);
        Group("QUICKEQUIP", "Быстрая экипировка");
        Bool("Включена", () => _ini.QuickEquipEnabled, v => _ini.QuickEquipEnabled = v);
        Bool("Броня", () => _ini.QuickEquipArmor, v => _ini.QuickEquipArmor = v);
        Bool("Щит", () => _ini.QuickEquipShield, v => _ini.QuickEquipShield = v);
        Bool("Маг", () => _ini.QuickEquipMag, v => _ini.QuickEquipMag = v);
        Group("COMMON", "Общие");
        Bool("Окно без рамки", () => _ini.Borderless, v => _ini.Borderless = v);
        Bool("Показывать FPS", () => _ini.FpsEnable, v => _ini.FpsEnable = v);
        Colour("Цвет FPS", () => _ini.FpsColor, v => _ini.FpsColor = v);
        Bool("HD HUD", () => _ini.HdHud, v => _ini.HdHud = v);
        Number("Масштаб HD HUD, %", 75, 150, () => _ini.HudScale, v => _ini.HudScale = v);
        Bool("Полоса HP (старый ключ)", () => _ini.HpBar, v => _ini.HpBar = v);
        // The control range 0–16 guarantees that the (byte) cast in the setter cannot wrap.
        Number("Разрешение", 0, 16, () => _ini.Resolution, v => _ini.Resolution = (byte)v);
        Group("CLOCK", "Часы");
        Bool("Включены", () => _ini.ClockEnabled, v => _ini.ClockEnabled = v);
        Bool("Всегда на экране (иначе — при удержании Ctrl+X)", () => _ini.ClockAlways, v => _ini.ClockAlways = v);
        Bool("Секунды", () => _ini.ClockShowSeconds, v => _ini.ClockShowSeconds = v);
        Colour("Цвет часов", () => _ini.ClockColor, v => _ini.ClockColor = v);
        Group("DROPINFO", "Информация о дропе");
        Choice("Язык", ["en", "ru"], () => _ini.DropLanguage, v => _ini.DropLanguage = v);
        Choice("Формат шанса", ["percent", "fraction"], () => _ini.RateFormat, v => _ini.RateFormat = v);
        Bool("Показывать дроп", () => _ini.ShowDrop, v => _ini.ShowDrop = v);
        Group("HPBAR", "Полоса HP");
        Bool("Показывать HP врагов", () => _ini.ShowHp, v => _ini.ShowHp = v);
        Group("RESISTS", "Сопротивления");
        Bool("Показывать сопротивления", () => _ini.ShowResists, v => _ini.ShowResists = v);
        Group("LOOTCOLOR", "Цвета предметов на карте");
        Bool("Включены", () => _ini.LootColorEnable, v => _ini.LootColorEnable = v);
        Choice("Режим", ["Categories", "Items"], () => _ini.LootColorMode, v => _ini.LootColorMode = v);
        // The combo box is kept so the item colour editor can start from it and write the editor's
        // chosen language back into it.
        var lootLanguage = Choice("Язык каталога", ["ru", "en"], () => _ini.LootColorLanguage, v => _ini.LootColorLanguage = v);
        var editColours = new Button { Content = "Цвета отдельных предметов…", Padding = new(10, 5) };
        // The editor starts from the current per-item colours and the language shown in the combo
        // box, which may be unsaved. A null result means it was dismissed and nothing changes.
        // Otherwise the colours go into _ini at once, outside _apply, so they reach disk only if
        // Save succeeds. The new language is set on the combo box, where its closure picks it up
        // on Save.
        editColours.Click += async (_, _) =>
        {
            var editor = new LootColorEditorWindow(_ini.GetLootItemColors(), (string)lootLanguage.SelectedItem!);
            var colours = await editor.ShowDialog<Dictionary<string, uint>?>(this);
            if (colours is null) return;
            _ini.ReplaceLootItemColors(colours);
            lootLanguage.SelectedItem = editor.SelectedLanguage;
        };
        // The button is added straight to the current section without Add, so it has no entry in
        // _apply.
        _group.Children.Add(editColours);
        Group("MINIMAP", "Миникарта");
        Bool("Предметы на миникарте", () => _ini.Loot, v => _ini.Loot = v);
        Bool("Враги красными точками", () => _ini.MobRedDot, v => _ini.MobRedDot = v);
        Colour("Обычные", () => _ini.ColorCommon, v => _ini.ColorCommon = v);
        Colour("Месеты", () => _ini.ColorMeseta, v => _ini.ColorMeseta = v);
        Colour("Проценты", () => _ini.ColorPercent, v => _ini.ColorPercent = v);
        Colour("Редкие", () => _ini.ColorRare, v => _ini.ColorRare = v);
        Colour("Расходники", () => _ini.ColorTool, v => _ini.ColorTool = v);
        Group("SCREENSHOT", "Скриншоты");
        Choice("Формат", ["bmp", "jpg", "png"], () => _ini.ScreenshotFormat, v => _ini.ScreenshotFormat = v);
        Number("Качество JPEG", 1, 100, () => _ini.ScreenshotJpegQuality, v => _ini.ScreenshotJpegQuality = v);

        // Row 0 takes all spare height and scrolls the sections; row 1 sizes to the footer, which
        // stays visible at the bottom.
        var root = new Grid { RowDefinitions = new("*,Auto") };
        root.Children.Add(new ScrollViewer { Content = _groups });
        var footer = Footer(SaveAsync, Close);
        footer.Margin = new(20, 10);
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        Content = root;
    }

    /// <summary>
    /// Shared section heading style, also used by SettingsWindow.
    /// </summary>
    internal static TextBlock Heading(string text) =>
        new() { Text = text, FontSize = 11, FontWeight = FontWeight.Bold, Margin = new(0, 10, 0, 2) };

    /// <summary>
    /// The label takes the star column and wraps, while the control keeps its natural width in the
    /// Auto column on the right.
    /// </summary>
    internal static Control LabeledRow(string label, Control control)
    {
        var row = new Grid { ColumnDefinitions = new("*,Auto") };
        row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// The save delegate is awaited inside the click handler, so dialogs shown by an async save run
    /// on the UI flow; cancel is a plain action, usually Close.
    /// </summary>
    internal static Control Footer(Func<Task> save, Action cancel)
    {
        var ok = new Button { Content = "Сохранить", MinWidth = 116, Padding = new(12, 7) };
        var close = new Button { Content = "Отмена", MinWidth = 100, Padding = new(12, 7) };
        ok.Click += async (_, _) => await save();
        close.Click += (_, _) => cancel();
        return new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { ok, close } };
    }

    private void Group(string section, string title)
    {
        _group = new StackPanel { Spacing = 4 };
        // Group("VOICE", "Голосовой чат") produces the heading "[VOICE] ГОЛОСОВОЙ ЧАТ" and makes
        // the new panel the target of the following rows.
        _groups.Children.Add(Heading($"[{section}] {title.ToUpperInvariant()}"));
        _groups.Children.Add(_group);
    }

    /// <summary>
    /// read takes the control's value and get the ini's value. Both are evaluated at Save time, not
    /// at construction, so changes made meanwhile (such as the language set by the colour editor)
    /// are compared with what _ini holds then. Check boxes carry their own label, so they are not
    /// wrapped in a LabeledRow.
    /// </summary>
    private void Add<T>(string label, Control control, Func<T> read, Func<T> get, Action<T> set)
    {
        _group.Children.Add(control is CheckBox ? control : LabeledRow(label, control));
        _apply.Add(() =>
        {
            var value = read();
            // Unchanged fields never call their setter, so their validation does not run and their
            // stored value is left as loaded.
            if (!EqualityComparer<T>.Default.Equals(value, get())) set(value);
        });
    }

    private void Bool(string label, Func<bool> get, Action<bool> set)
    {
        var box = new CheckBox { Content = label, IsChecked = get() };
        // An indeterminate (null) IsChecked counts as false.
        Add(label, box, () => box.IsChecked == true, get, set);
    }

    private void Number(string label, int min, int max, Func<int> get, Action<int> set)
    {
        var box = new NumericUpDown { Minimum = min, Maximum = max, Increment = 1, FormatString = "0", Value = get(), MinWidth = 150 };
        // A cleared box has a null Value, which falls back to the ini value and so counts as
        // unchanged; the cast from decimal drops any fractional part.
        Add(label, box, () => (int)(box.Value ?? get()), get, set);
    }

    private ComboBox Choice(string label, string[] values, Func<string> get, Action<string> set)
    {
        var box = new ComboBox { ItemsSource = values, SelectedItem = get(), MinWidth = 150 };
        Add(label, box, () => (string)box.SelectedItem!, get, set);
        return box;
    }

    private void Text(string label, Func<string> get, Action<string> set)
    {
        var box = new TextBox { Text = get(), MinWidth = 150 };
        // A null Text is treated as an empty string.
        Add(label, box, () => box.Text ?? "", get, set);
    }

    private void Colour(string label, Func<uint> get, Action<uint> set)
    {
        // Colours are stored as 32-bit ARGB values; FromUInt32 and ToUInt32 convert in both
        // directions, e.g. 0xFF00FF00 is opaque green.
        var picker = new CompactColorPicker { Color = Color.FromUInt32(get()) };
        Add(label, picker, () => picker.Color.ToUInt32(), get, set);
    }

    private async Task SaveAsync()
    {
        try
        {
            // The first ArgumentException stops the loop, ArgumentOutOfRangeException included.
            // Values copied before it stay in _ini's memory, but nothing is written to disk and
            // the window stays open.
            foreach (var apply in _apply) apply();
        }
        catch (ArgumentException ex)
        {
            await ConfirmDialog.ShowAsync(this, "Моды клиента", ex.Message);
            return;
        }

        // The check sees the edited state that was just applied. ClockHoldEnabled is true only
        // when the clock is on but not always shown, because the hold shortcut is active only in
        // that case.
        var conflicts = ShortcutConflicts.Validate(new ShortcutSettings(
            _ini.ChatHistoryEnabled, _ini.ChatHistoryHotkeyValue,
            _ini.ExpandedMapEnabled, _ini.ExpandedMapHotkeyValue, _ini.ExpandedMapGamepadHotkeyValue,
            _ini.PhotoModeEnabled, _ini.AllowHideHudHotkey, _ini.AlternatePalette,
            _ini.VoiceEnabled, _ini.VoicePtt)
        {
            ClockHoldEnabled = _ini.ClockEnabled && !_ini.ClockAlways,
        });
        // Any clash blocks saving; each message is shown on its own line.
        if (conflicts.Count > 0)
        {
            await ConfirmDialog.ShowAsync(this, "Конфликт сочетаний клавиш", string.Join("\n", conflicts));
            return;
        }

        try
        {
            // Close runs only after Save succeeds; if writing fails, the window stays open with
            // the edits intact.
            _ini.Save();
            Close();
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowAsync(this, "Моды клиента", "Не удалось сохранить Qualarex.ini.\n\n" + ex.Message);
        }
    }
}
