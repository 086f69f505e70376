/*
 * Edits launcher and game settings kept by RegistryService. The constructor reads every value once
 * into controls. SaveAsync writes every value back, without ModsWindow's change check, and then
 * closes. An exception from any write shows a dialog and keeps the window open. Colour depth and
 * VSync are not separate values: they are decoded from the binary CTRLBUF buffer and written back
 * together through UpdateLegacyVideoOptions.
 */
using System.Buffers.Binary;
using Avalonia.Controls;
using Avalonia.Layout;
using Qualarex.Core.Configuration;

namespace Qualarex.Launcher;

/// <summary>Настройки лаунчера и игры, которые хранятся в реестре (HKCU\Software\SonicTeam\PSOBB).</summary>
public sealed class SettingsWindow : Window
{
    private readonly RegistryService _registry = new();
    /// <summary>
    /// The controls are fields because SaveAsync reads them after construction.
    /// </summary>
    private readonly CheckBox _autoUpdate, _closeOnLaunch, _windowMode, _focusSound, _wordWrap, _accountCheck, _vSync;
    private readonly TextBox _fontJpn, _dracLang, _dracHud;
    private readonly NumericUpDown _dracServer, _dracVideo;
    private readonly ComboBox _colourDepth;

    public SettingsWindow()
    {
        Title = "Лакония — настройки";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // CTRLBUF: слово по смещению 4 — глубина цвета (1 = 32 бита), по смещению 8 — VSync.
        var ctrlBuf = _registry.CtrlBuf;
        // Twelve bytes are needed to read both 4-byte words at offsets 4 and 8; a null or shorter
        // buffer counts as absent.
        var has = ctrlBuf is { Length: >= 12 };
        // An absent buffer defaults to 32-bit colour. Otherwise bytes 4–7 read as 01 00 00 00
        // (value 1) mean 32-bit, and any other value means 16-bit.
        var colour32 = !has || BinaryPrimitives.ReadInt32LittleEndian(ctrlBuf.AsSpan(4, 4)) == 1;
        // An absent buffer means VSync off; any non-zero word at offset 8 means on.
        var vSync = has && BinaryPrimitives.ReadInt32LittleEndian(ctrlBuf.AsSpan(8, 4)) != 0;

        _autoUpdate = new CheckBox { Content = "Проверять обновления при запуске", IsChecked = _registry.AutoUpdate };
        _closeOnLaunch = new CheckBox { Content = "Закрывать лаунчер после запуска игры", IsChecked = _registry.CloseOnLaunch };
        _windowMode = new CheckBox { Content = "Оконный режим", IsChecked = _registry.WindowMode };
        _focusSound = new CheckBox { Content = "Звук, когда окно игры не в фокусе", IsChecked = _registry.FocusSound };
        _wordWrap = new CheckBox { Content = "Перенос слов в чате", IsChecked = _registry.WordWrap };
        _accountCheck = new CheckBox { Content = "Проверка аккаунта при входе", IsChecked = _registry.AccountCheck };
        _vSync = new CheckBox { Content = "Вертикальная синхронизация (VSync)", IsChecked = vSync };
        _fontJpn = new TextBox { Text = _registry.FontJpn };
        _dracLang = new TextBox { Text = _registry.DracLang };
        _dracHud = new TextBox { Text = _registry.DracHud };
        // Both Drac numbers are limited to 0–255 in the UI.
        _dracServer = new NumericUpDown { Minimum = 0, Maximum = 255, Increment = 1, FormatString = "0", Value = _registry.DracServer };
        _dracVideo = new NumericUpDown { Minimum = 0, Maximum = 255, Increment = 1, FormatString = "0", Value = _registry.DracVideo };
        // Index 0 is 16-bit and index 1 is 32-bit; SaveAsync reverses this mapping when it passes
        // the depth.
        _colourDepth = new ComboBox { ItemsSource = new[] { "16 бит", "32 бита" }, SelectedIndex = colour32 ? 1 : 0, MinWidth = 120 };

        var panel = new StackPanel { Spacing = 8, Margin = new(20) };
        panel.Children.Add(ModsWindow.Heading("ЛАУНЧЕР"));
        panel.Children.Add(_autoUpdate);
        panel.Children.Add(_closeOnLaunch);
        panel.Children.Add(ModsWindow.Heading("ИГРА"));
        panel.Children.Add(_windowMode);
        panel.Children.Add(_focusSound);
        panel.Children.Add(_wordWrap);
        panel.Children.Add(_accountCheck);
        panel.Children.Add(ModsWindow.LabeledRow("Глубина цвета", _colourDepth));
        panel.Children.Add(_vSync);
        panel.Children.Add(ModsWindow.LabeledRow("Шрифт (FONT_JPN)", _fontJpn));
        panel.Children.Add(ModsWindow.LabeledRow("Язык (Drac)", _dracLang));
        panel.Children.Add(ModsWindow.LabeledRow("HUD (Drac)", _dracHud));
        panel.Children.Add(ModsWindow.LabeledRow("Сервер (Drac)", _dracServer));
        panel.Children.Add(ModsWindow.LabeledRow("Видео (Drac)", _dracVideo));
        // The Save/Cancel footer is shared with ModsWindow, and Close serves as the cancel action.
        panel.Children.Add(ModsWindow.Footer(SaveAsync, Close));
        Content = panel;
    }

    private async Task SaveAsync()
    {
        try
        {
            // The assignments run in order; if one throws, the rest are skipped and this method
            // does not undo the ones already made.
            _registry.AutoUpdate = _autoUpdate.IsChecked == true;
            _registry.CloseOnLaunch = _closeOnLaunch.IsChecked == true;
            _registry.WindowMode = _windowMode.IsChecked == true;
            _registry.FocusSound = _focusSound.IsChecked == true;
            _registry.WordWrap = _wordWrap.IsChecked == true;
            _registry.AccountCheck = _accountCheck.IsChecked == true;
            _registry.FontJpn = _fontJpn.Text ?? "";
            _registry.DracLang = _dracLang.Text ?? "";
            _registry.DracHud = _dracHud.Text ?? "";
            // A cleared numeric box has a null Value and is saved as 0.
            _registry.DracServer = (int)(_dracServer.Value ?? 0);
            _registry.DracVideo = (int)(_dracVideo.Value ?? 0);
            // The colour depth goes in as 16 or 32 bits, together with the VSync flag.
            _registry.UpdateLegacyVideoOptions(_colourDepth.SelectedIndex == 0 ? 16 : 32, _vSync.IsChecked == true);
            Close();
        }
        catch (Exception ex)
        {
            await ConfirmDialog.ShowAsync(this, "Настройки", "Не удалось сохранить настройки.\n\n" + ex.Message);
        }
    }
}
