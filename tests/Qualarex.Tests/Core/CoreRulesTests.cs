/*
 * Checks core rules with no server involved: beat-time arithmetic, the display texts derived from
 * a server stats record, how the file session store saves, expires and rejects data, and which
 * update-file entries the launcher updater refuses. Each test builds its inputs directly and
 * asserts on the returned values or thrown exceptions.
 */
using Qualarex.Core.Http;
using Qualarex.Core.Models;
using Qualarex.Core.ServerStats;
using Qualarex.Core.Update;

namespace Qualarex.Tests.Core;

public class CoreRulesTests
{
    [Fact]
    public void InternetBeatTime_CountsFromMidnightInBiel()
    {
        // 23:00 UTC is midnight at UTC+1, the zone the beat count is measured from, so the count
        // starts at 0.
        Assert.Equal(0, InternetBeatTime.FromUtc(new DateTimeOffset(2026, 1, 1, 23, 0, 0, TimeSpan.Zero)));
        // 14:00 at UTC+2 is 12:00 UTC, which is 13:00 at UTC+1, or 46800 s. 46800 / 86.4 = 541.67,
        // which is truncated to 541.
        Assert.Equal(541, InternetBeatTime.FromUtc(new DateTimeOffset(2026, 1, 1, 14, 0, 0, TimeSpan.FromHours(2))));
        Assert.False(InternetBeatTime.IsEven(541));
        // The hundreds digit of 541 is 5, so this check is also false.
        Assert.False(InternetBeatTime.IsHundredsDigitEven(541));
        // Beats run from 0 to 999, so 1000 is refused as out of range rather than judged even.
        Assert.Throws<ArgumentOutOfRangeException>(() => InternetBeatTime.IsEven(1000));
    }

    [Fact]
    public void ServerStats_DerivedTexts()
    {
        // Four colon-separated parts are read as days, hours, minutes and seconds, and the
        // readable form drops the seconds. A zero drop multiplier is shown as a dash.
        var online = new ServerStats { ServerName = "Qualarex", Uptime = "2:03:04:05", ExpMultiplier = 1.5, DropMultiplier = 0 };
        Assert.Equal("2д 3ч 4м", online.UptimeReadable);
        Assert.Equal("1.5x", online.ExpRate);
        Assert.Equal("—", online.DropRate);
        // With three parts the first one is hours, so no day field appears.
        Assert.Equal("5ч 6м", new ServerStats { Uptime = "5:06:07" }.UptimeReadable);

        // For an offline record the exp rate falls back to ExpRateOffline. The drop rate has no
        // fallback set here, so it is a dash.
        var offline = new ServerStats { ServerName = "Offline", Uptime = "Offline", ExpRateOffline = "2x" };
        Assert.False(offline.IsOnline);
        Assert.Equal("—", offline.UptimeReadable);
        Assert.Equal("2x", offline.ExpRate);
        Assert.Equal("—", offline.DropRate);
    }

    [Fact]
    public void FileSessionStore_KeepsASessionPrivately_AndDropsAnExpiredOne()
    {
        var dir = Directory.CreateTempSubdirectory("qualarex-session-").FullName;
        try
        {
            // The sub folder does not exist yet, so Save has to create the parent directory.
            var path = Path.Combine(dir, "sub", "portal.session");
            var store = new FileSessionStore(path);
            // Load on a missing file returns null instead of throwing.
            Assert.Null(store.Load());

            var session = new PortalSession("https://portal.example/api", "abc", "csrf", DateTimeOffset.UtcNow.AddDays(1));
            store.Save(session);
            Assert.Equal(session, store.Load());
            // Only the file's owner can read and write it (mode 0600).
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));

            // Saving an already expired session is accepted, but the next Load treats it as absent
            // and deletes the file.
            store.Save(session with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
            Assert.Null(store.Load());
            Assert.False(File.Exists(path));

            // Content that cannot be parsed also loads as null.
            File.WriteAllText(path, "not json");
            Assert.Null(store.Load());
        }
        finally { Directory.Delete(dir, recursive: true); }
    }

    /// <summary>
    /// Each path either climbs out with .., is absolute, uses a backslash, carries a drive prefix,
    /// or has an empty segment.
    /// </summary>
    [Theory]
    [InlineData("../psobb.exe")]
    [InlineData("data/../../x.dll")]
    [InlineData("/etc/passwd")]
    [InlineData("data\\x.dll")]
    [InlineData("C:x.dll")]
    [InlineData("data//x.dll")]
    public void UpdatePathCheck_RefusesPathsThatLeaveTheFolder(string path)
    {
        // Size and hash are valid here, so only the path can cause the refusal.
        var file = new UpdateFile { Path = path, Size = 1, Sha256 = new string('a', 64) };
        Assert.Throws<InvalidDataException>(() => LauncherUpdateService.ValidateUpdateFile(file));
    }

    [Fact]
    public void UpdatePathCheck_RefusesABadHashOrSize()
    {
        // Upper-case hex is accepted, so this call must not throw.
        LauncherUpdateService.ValidateUpdateFile(new UpdateFile { Path = "data/x.dll", Size = 1, Sha256 = new string('A', 64) });
        // A zero size is refused even when the path and hash are valid.
        Assert.Throws<InvalidDataException>(() => LauncherUpdateService.ValidateUpdateFile(new UpdateFile { Path = "x", Size = 0, Sha256 = new string('a', 64) }));
        // 'g' is not a hex digit, so a 64-character hash made of it is refused.
        Assert.Throws<InvalidDataException>(() => LauncherUpdateService.ValidateUpdateFile(new UpdateFile { Path = "x", Size = 1, Sha256 = new string('g', 64) }));
    }
}
