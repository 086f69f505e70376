/*
 * A modal message box that reports its answer through a TaskCompletionSource. OK resolves it true;
 * Cancel, or closing the window any other way, resolves it false.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Qualarex.Launcher;

/// <summary>Модальное окно с сообщением и кнопками OK/Отмена (и для простых уведомлений).</summary>
public partial class ConfirmDialog : Window
{
    private readonly TaskCompletionSource<bool> _tcs = new();

    public Task<bool> WaitForResultAsync() => _tcs.Task;

    /// <summary>Открывает диалог поверх <paramref name="owner"/> и ждёт ответа.</summary>
    public static Task<bool> ShowAsync(Window owner, string title, string message)
    {
        // ShowDialog is not awaited; the caller awaits the completion source instead, which is
        // settled by a button or by the Closed event.
        var dialog = new ConfirmDialog(title, message);
        dialog.ShowDialog(owner);
        return dialog.WaitForResultAsync();
    }

    public ConfirmDialog()
    {
        InitializeComponent();
    }

    public ConfirmDialog(string title, string message) : this()
    {
        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        Opened += (_, _) => OkButton.Focus();
        // TrySetResult lets only the first result stand, so the Closed event that follows OK's
        // Close() cannot overwrite true with false.
        Closed += (_, _) => _tcs.TrySetResult(false);
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        _tcs.TrySetResult(true);
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        _tcs.TrySetResult(false);
        Close();
    }

    /// <summary>
    /// Only a left-button press on the custom title bar starts dragging the window.
    /// </summary>
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
