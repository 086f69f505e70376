/*
 * Keeps the portal session in one registry value as JSON encrypted with Windows DPAPI for the
 * current user. Loading decrypts, parses and rejects an expired session. Saving and clearing never
 * throw.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Qualarex.Core.Configuration;
using Qualarex.Core.Models;

namespace Qualarex.Core.Http;

[SupportedOSPlatform("windows")]
public sealed class WindowsDpapiSessionStore : ISessionStore
{
    private const string ValueName = "PortalSession";
    private readonly RegistryService _reg;

    public WindowsDpapiSessionStore(RegistryService reg) { _reg = reg; }

    public PortalSession? Load()
    {
        var blob = _reg.GetBytes(ValueName);
        // An empty value means no session, which is also the state that Clear writes.
        if (blob is null || blob.Length == 0) return null;
        try
        {
            // CurrentUser scope means only the same Windows account can decrypt the value. Any
            // failure to decrypt or parse gives null.
            var plain = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
            var s = JsonSerializer.Deserialize<PortalSession>(Encoding.UTF8.GetString(plain));
            if (s is null) return null;
            // An expired session is cleared from the registry as it is read.
            if (s.ExpiresAt < DateTimeOffset.UtcNow) { Clear(); return null; }
            return s;
        }
        catch { return null; }
    }

    /// <summary>
    /// Errors are swallowed, so a failed save simply leaves the previous value in place.
    /// </summary>
    public void Save(PortalSession session)
    {
        try
        {
            var json = JsonSerializer.Serialize(session);
            var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            _reg.SetBytes(ValueName, blob);
        }
        catch { }
    }

    /// <summary>
    /// Writes an empty byte array instead of deleting the value. Load treats that as no session.
    /// </summary>
    public void Clear()
    {
        // Overwrite with empty.
        try { _reg.SetBytes(ValueName, Array.Empty<byte>()); } catch { }
    }
}
