using System.IO;
using System.Text.Json;
using Qualarex.Core.Models;

namespace Qualarex.Core.Http;

// Linux/macOS fallback for the session token. We use plain JSON on disk — Linux's
// filesystem already gives us per-user permissions via 600; we just need to set those
// after writing. Path defaults to the ApplicationData folder: Qualarex/portal.session.
public sealed class FileSessionStore : ISessionStore
{
    private readonly string _path;

    public FileSessionStore(string? path = null)
    {
        _path = path ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Qualarex", "portal.session");
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable or malformed; an expired session is
    /// deleted before returning null.
    /// </summary>
    public PortalSession? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var json = File.ReadAllText(_path);
            var s = JsonSerializer.Deserialize<PortalSession>(json);
            if (s is null) return null;
            if (s.ExpiresAt < DateTimeOffset.UtcNow) { Clear(); return null; }
            return s;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unlike Load and Clear, Save lets I/O errors propagate. The first save creates the folder.
    /// </summary>
    public void Save(PortalSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var json = JsonSerializer.Serialize(session);
        File.WriteAllText(_path, json);
        TrySet600(_path);
    }

    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }

    /// <summary>
    /// No-op on Windows; failures to change the mode are ignored.
    /// </summary>
    static void TrySet600(string path)
    {
        if (System.OperatingSystem.IsWindows()) return; // handled by WindowsDpapiSessionStore
        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }
    }
}
