/*
 * Runs the portal services end to end against the shared StandInServer fixture. AuthService logs
 * in and keeps its session in a FileSessionStore under a temp folder created per test instance.
 * ProfileService reads characters, and ChatService sends messages, commands and bank switches.
 * ChatService reads its clock from the _now field, so tests move time forward by editing that
 * field instead of waiting. The constructor resets the server's data before each test.
 */
using Qualarex.Core.Http;
using Qualarex.Core.Services;

namespace Qualarex.Tests.Core;

[Collection("stand-in")]
public class PortalTests : IDisposable
{
    private const string BaseUrl = "https://portal.example/api";
    private readonly StandInServer _server;
    /// <summary>
    /// Each test instance gets a new GUID folder, so saved sessions cannot carry over between
    /// tests. Dispose removes the folder.
    /// </summary>
    private readonly string _storePath = Path.Combine(Path.GetTempPath(), "qualarex-" + Guid.NewGuid().ToString("N"), "portal.session");
    private readonly PortalHttpClient _http = new(BaseUrl);
    private readonly FileSessionStore _store;
    private readonly AuthService _auth;
    /// <summary>
    /// ChatService reads this field through the lambda it is given, so advancing it moves the chat
    /// cooldown clock.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.UtcNow;
    private readonly ChatService _chat;
    private readonly ProfileService _profile;

    public PortalTests(StandInServer server)
    {
        _server = server;
        // Resetting restores server data that an earlier test may have edited or corrupted.
        server.Reset();
        _store = new FileSessionStore(_storePath);
        _auth = new AuthService(_http, _store);
        _chat = new ChatService(_http, _auth, () => _now);
        _profile = new ProfileService(_http, _auth);
    }

    public void Dispose()
    {
        _http.Dispose();
        Directory.Delete(Path.GetDirectoryName(_storePath)!, recursive: true);
    }

    private async Task LogIn() => Assert.True((await _auth.LoginAsync("tester", "rappy")).Success);

    [Fact]
    public async Task Login_KeepsTheSession_AndAWrongPasswordIsRefused()
    {
        // A refused login leaves the service unauthenticated and writes nothing to the store.
        var wrong = await _auth.LoginAsync("tester", "wrong");
        Assert.Equal("Неверный логин или пароль", wrong.Error);
        Assert.False(_auth.IsAuthenticated);
        Assert.Null(_store.Load());

        var ok = await _auth.LoginAsync("tester", "rappy");
        Assert.True(ok.Success);
        Assert.Equal("Тестер", ok.User!.DisplayName);
        Assert.Equal(1001, _auth.User!.AccountId);
        Assert.Equal(352.5, _auth.User.TotalPlayTimeHours);
        // The stored session records the base URL and the same CSRF token that the service holds.
        var saved = _store.Load()!;
        Assert.Equal(BaseUrl, saved.BaseUrl);
        Assert.Equal(_auth.CsrfToken, saved.CsrfToken);
    }

    [Fact]
    public async Task Restore_ReusesTheSavedSession_KeepsItThroughAServerError_AndClearsTheStoreWhenTheServerForgotIt()
    {
        await LogIn();
        var data = File.ReadAllText(_server.DataPath);
        // Truncated JSON makes the server fail, so restore returns false. The saved session must
        // survive, because this is a server error and not a rejected session.
        File.WriteAllText(_server.DataPath, "{");
        using (var http = new PortalHttpClient(BaseUrl))
            Assert.False(await new AuthService(http, _store).TryRestoreAsync());
        Assert.NotNull(_store.Load());
        File.WriteAllText(_server.DataPath, data);

        using (var http = new PortalHttpClient(BaseUrl))
        {
            // A new store on the same path shows that the session is read back from disk, not from
            // memory.
            var restored = new AuthService(http, new FileSessionStore(_storePath));
            Assert.True(await restored.TryRestoreAsync());
            Assert.Equal("tester", restored.User!.Username);
        }

        // Once the server no longer knows the session, restore fails and the local copy is
        // cleared.
        _server.ForgetPortalSessions();
        using (var http = new PortalHttpClient(BaseUrl))
        {
            Assert.False(await new AuthService(http, _store).TryRestoreAsync());
            Assert.Null(_store.Load());
        }
    }

    [Fact]
    public async Task Characters_ListAndDetails()
    {
        await LogIn();
        var characters = await _profile.GetCharactersAsync();
        Assert.Equal(["Ash", "Mira"], characters.Select(c => c.Name));
        Assert.True(characters[0].Online);
        Assert.Equal("Pinkal", characters[1].SectionId);

        var ash = (await _profile.GetCharacterAsync(0))!;
        Assert.Equal((150, 1450, 1800, 99000, 40), (ash.Level, ash.Stats.Atp, ash.Stats.Hp, ash.Stats.Meseta, ash.Mats.Power));
        Assert.Equal((2, 1, 3), (ash.InventoryCount, ash.BankCount, ash.LobbyId));
        // A slot with no character returns null instead of throwing.
        Assert.Null(await _profile.GetCharacterAsync(7));
    }

    [Fact]
    public async Task Chat_CommandsAndBank_ReachTheServer_AndItsRefusalsComeBack()
    {
        await LogIn();
        // The BEL control character is stripped before sending; the server log shows the message
        // without it.
        Assert.Equal("Сообщение отправлено в игру", (await _chat.SendAsync("Ash", "Привет\u0007 всем")).Message);
        Assert.Contains("messages=['Привет всем']", _server.Log);

        // Moving the injected clock past the local cooldown lets the next calls reach the server,
        // so these refusals come from server data.
        _now += TimeSpan.FromSeconds(3);
        Assert.Equal("Персонаж не в игре", (await _chat.SendAsync("Mira", "hi")).Error);
        Assert.Equal("Персонаж не найден на этом аккаунте", (await _chat.ExecuteCommandAsync("Rico", "/ping")).Error);

        // The injected clock covers only ChatService, so a real 2.1 s pause comes before the next
        // command that must succeed.
        await Task.Delay(2100);
        Assert.True((await _chat.ExecuteCommandAsync("Ash", "/ping")).Success);
        // With the server's minimum interval raised to 60 s, the server refuses the bank switch
        // with its own message.
        _server.Edit(d => d["portal"]!["min_interval_seconds"] = 60);
        _now += TimeSpan.FromSeconds(3);
        Assert.Equal("Не чаще одного раза в 60 сек.", (await _chat.SwitchBankAsync("Ash", 2)).Error);

        _server.Edit(d => d["portal"]!["min_interval_seconds"] = 0);
        // Bank index 2 is reported as bank 3, so the reply counts banks from one.
        Assert.Equal("Открыт банк 3", (await _chat.SwitchBankAsync("Ash", 2)).Message);
        _now += TimeSpan.FromSeconds(3);
        // Index 7 is refused as an unknown bank, while the negative index gets a different message
        // about an invalid index.
        Assert.Equal("Нет такого банка", (await _chat.SwitchBankAsync("Ash", 7)).Error);
        Assert.Equal("Некорректный индекс банка", (await _chat.SwitchBankAsync("Ash", -2)).Error);
        // Only the successful command and bank switch appear in this log entry.
        Assert.Contains("commands=['/ping'] bank=2", _server.Log);
    }

    [Fact]
    public async Task Chat_LocalLimitsAndCoolDown()
    {
        // Before login, the call fails because there is no session.
        Assert.Equal("Не авторизован", (await _chat.SendAsync("Ash", "hi")).Error);
        await LogIn();
        // Removing the spaces and the control character leaves nothing to send.
        Assert.Equal("Пустое сообщение", (await _chat.SendAsync("Ash", " \u0001 ")).Error);
        // ASCII text is limited to 64 characters, while 33 Cyrillic letters already go past a
        // 32-character limit.
        Assert.Equal("Максимум 64 символов", (await _chat.SendAsync("Ash", new string('a', 65))).Error);
        Assert.Equal("Максимум 32 символов", (await _chat.SendAsync("Ash", new string('я', 33))).Error);
        Assert.Equal("Пустая команда", (await _chat.ExecuteCommandAsync("Ash", " ")).Error);

        // Exactly 64 ASCII characters is at the limit, so the message is sent.
        Assert.True((await _chat.SendAsync("Ash", new string('a', 64))).Success);
        _now += TimeSpan.FromSeconds(0.5);
        // Half a second after the send, the local cooldown reports 2 s left for a message and 1 s
        // for a command.
        Assert.Equal("Подождите 2 сек.", (await _chat.SendAsync("Ash", "again")).Error);
        Assert.Equal("Подождите 1 сек.", (await _chat.ExecuteCommandAsync("Ash", "/ping")).Error);
    }

    [Fact]
    public async Task Logout_EndsTheSessionOnTheServerAndHere()
    {
        await LogIn();
        var saved = _store.Load()!;
        await _auth.LogoutAsync();
        Assert.False(_auth.IsAuthenticated);
        Assert.Null(_store.Load());

        // Restoring the copy saved before logout fails, which shows that logout also ended the
        // session on the server.
        _store.Save(saved);
        using var http = new PortalHttpClient(BaseUrl);
        Assert.False(await new AuthService(http, _store).TryRestoreAsync());
    }

    [Fact]
    public async Task ExpiredSession_LogsTheUserOut()
    {
        await LogIn();
        _server.ForgetPortalSessions();
        // A profile call on a forgotten session throws, and the service logs out and clears the
        // store as it does so.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _profile.GetCharactersAsync());
        Assert.False(_auth.IsAuthenticated);
        Assert.Null(_store.Load());

        await LogIn();
        _server.ForgetPortalSessions();
        // Chat reports the same expiry as an error result instead of throwing.
        Assert.Equal("Сессия истекла, войдите заново", (await _chat.SendAsync("Ash", "hi")).Error);
        Assert.False(_auth.IsAuthenticated);
    }
}
