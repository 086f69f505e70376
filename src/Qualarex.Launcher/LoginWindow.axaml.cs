/*
 * Shows a login dialog whose outcome is exposed as a task. Callers await WaitForResultAsync, which
 * completes true only after a successful AuthService login, and false on cancel, on the close
 * button or on any other window close. Results are set with TrySetResult, so the first outcome
 * wins and the Closed handler cannot overwrite a success.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Qualarex.Core.Services;

namespace Qualarex.Launcher;

public partial class LoginWindow : Window
{
    private readonly AuthService _auth;
    private readonly TaskCompletionSource<bool> _tcs = new();

    public Task<bool> WaitForResultAsync() => _tcs.Task;

    public LoginWindow()
    {
        InitializeComponent();
    }

    public LoginWindow(AuthService auth) : this()
    {
        _auth = auth;
        Opened += (_, _) => UsernameBox.Focus();
        Closed += (_, _) => _tcs.TrySetResult(false);
    }

    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        // The username is trimmed, but the password is taken as typed, so a password keeps any
        // leading or trailing spaces.
        var user = (UsernameBox.Text ?? "").Trim();
        var pass = PasswordBox.Text ?? "";
        if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
        {
            ShowError("Введите логин и пароль.");
            return;
        }

        // The inputs stay disabled during the await, so a second click cannot start another login
        // in parallel.
        SetBusy(true);
        ErrorText.IsVisible = false;
        try
        {
            var r = await _auth.LoginAsync(user, pass);
            if (r.Success)
            {
                // The result is set before Close, so the false from the Closed handler is ignored.
                _tcs.TrySetResult(true);
                Close();
            }
            else
            {
                ShowError(r.Error ?? "Не удалось войти.");
            }
        }
        catch (Exception ex)
        {
            ShowError("Ошибка: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        _tcs.TrySetResult(false);
        Close();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press drags the window by its title bar.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        _tcs.TrySetResult(false);
        Close();
    }

    private void SetBusy(bool busy)
    {
        BusyBar.IsVisible = busy;
        LoginButton.IsEnabled = !busy;
        UsernameBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.IsVisible = true;
    }
}
