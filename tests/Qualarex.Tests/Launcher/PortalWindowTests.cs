/*
 * Walks through the whole portal flow in headless Avalonia windows: the login dialog, the
 * character list and details, chat, command, mode and bank controls, slow and failing character
 * loads, back navigation, and a restart that restores the saved session and then logs out. The
 * shared StandInServer fixture answers and logs the requests, and StandInProxy.Target decides
 * whether requests reach it. WaitUntil polls the UI, and the 2.1 s delays space out successive
 * chat actions.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Qualarex.Launcher;
using static Qualarex.Tests.Launcher.WindowTests;

namespace Qualarex.Tests.Launcher;

[Collection("stand-in")]
public class PortalWindowTests
{
    private readonly StandInServer _server;

    public PortalWindowTests(StandInServer server)
    {
        _server = server;
        server.Reset();
    }

    /// <summary>
    /// Collects the text of every TextBlock below root in the logical tree.
    /// </summary>
    private static IEnumerable<string?> Texts(Control root) => root.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);

    [AvaloniaFact]
    public async Task Portal_LogIn_Characters_Chat_Command_Bank_Back_LogOut_AndRestoreAtStart()
    {
        var window = new MainWindow();
        window.Show();
        Click(window.AccountButton);
        await TestApp.WaitUntil(() => window.OwnedWindows.Count == 1);
        var login = Assert.IsType<LoginWindow>(window.OwnedWindows[0]);

        Click(login.LoginButton);
        // Empty fields are refused locally with this message.
        Assert.Equal("Введите логин и пароль.", login.ErrorText.Text);
        login.UsernameBox.Text = "tester";
        login.PasswordBox.Text = "wrong";
        Click(login.LoginButton);
        await TestApp.WaitUntil(() => login.ErrorText.Text == "Неверный логин или пароль");
        login.PasswordBox.Text = "rappy";
        Click(login.LoginButton);

        var portal = window.PortalViewControl;
        // The portal becomes visible and the first character's chat hint appears once login and
        // character loading have finished.
        await TestApp.WaitUntil(() => portal.IsVisible && portal.ChatHint.Text == "Персонаж в игре — можно писать");
        Assert.Equal("Привет, Тестер", window.GreetingText.Text);
        Assert.False(window.MainContent.IsVisible);
        Assert.Equal(2, portal.CharactersList.ItemCount);
        Assert.Contains("ATP 1450 · DFP 520 · MST 0 · ATA 180", Texts(portal.DetailsPanel));

        portal.ChatInput.Text = "Всем привет";
        Click(portal.SendButton);
        await TestApp.WaitUntil(() => portal.ChatHint.Text == "Отправлено.");
        await Task.Delay(2100);
        Click(ButtonWith(portal.DetailsPanel, "/save"));
        await TestApp.WaitUntil(() => portal.ChatHint.Text == "Команда выполнена.");
        await Task.Delay(2100);
        // Choosing item 2 in the mode box sends /itemnotifs on, which the server log confirms
        // below.
        Find<ComboBox>(portal.DetailsPanel, c => c.PlaceholderText == "Выберите режим...").SelectedIndex = 2;
        await TestApp.WaitUntil(() => _server.Log.Contains("/itemnotifs on"));
        await Task.Delay(2100);
        // Choosing item 1 in the bank box sends bank index 0, which comes back as bank 1.
        Find<ComboBox>(portal.DetailsPanel, c => c.PlaceholderText == "Сменить банк...").SelectedIndex = 1;
        await TestApp.WaitUntil(() => portal.ChatHint.Text == "Открыт банк 1");
        Assert.Contains("messages=['Всем привет'] commands=['/save', '/itemnotifs on'] bank=0", _server.Log);

        portal.CharactersList.SelectedIndex = 1;
        await TestApp.WaitUntil(() => portal.ChatHint.Text == "Персонаж не в игре");
        Assert.Contains("Команды доступны только когда персонаж в игре.", Texts(portal.DetailsPanel));
        Click(portal.RefreshButton);
        await TestApp.WaitUntil(() => portal.CharactersList.ItemCount == 2 && portal.CharactersList.SelectedIndex == 0);
        // Slot 1 now answers one second late. Switching to it and straight back to slot 0 must
        // leave slot 0 shown even after the late answer arrives.
        _server.Edit(d => d["portal"]!["accounts"]![0]!["characters"]![1]!["delay_seconds"] = 1);
        // Counts the earlier slot=1 requests so that the wait below can detect the new one.
        var asked = _server.Log.Split("slot=1").Length;
        portal.CharactersList.SelectedIndex = 1;
        portal.CharactersList.SelectedIndex = 0;
        await TestApp.WaitUntil(() => _server.Log.Split("slot=1").Length > asked);
        // Leaves time for the delayed reply to arrive before checking that it was ignored.
        await Task.Delay(500);
        Assert.Equal("Персонаж в игре — можно писать", portal.ChatHint.Text);
        Assert.Contains("Ash", Texts(portal.DetailsPanel));
        // With no server behind the proxy, loading a character fails and the details panel shows
        // the failure text. The proxy is pointed back afterwards.
        StandInProxy.Target = StandInProxy.NoServer;
        portal.CharactersList.SelectedIndex = 1;
        await TestApp.WaitUntil(() => Texts(portal.DetailsPanel).Contains("Не удалось загрузить персонажа."));
        StandInProxy.Target = _server.Proxy;

        Click(portal.BackButton);
        Assert.True(window.MainContent.IsVisible);
        Assert.False(portal.IsVisible);
        window.Close();

        // A new window finds the saved session and greets the user without logging in.
        var restarted = new MainWindow();
        restarted.Show();
        await TestApp.WaitUntil(() => restarted.GreetingText.Text == "Привет, Тестер");
        Click(restarted.AccountButton);
        Assert.True(restarted.PortalViewControl.IsVisible);
        Click(restarted.PortalViewControl.LogoutButton);
        // Logout clears the greeting and returns to the main content.
        await TestApp.WaitUntil(() => restarted.MainContent.IsVisible && restarted.GreetingText.Text == "");
        Assert.Contains("PORTAL logout tester", _server.Log);
        restarted.Close();
    }
}
