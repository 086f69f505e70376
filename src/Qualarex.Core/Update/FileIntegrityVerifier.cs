/*
 * Hashes a file with SHA-256 by streaming it through an 80 KB asynchronous read buffer, and
 * returns uppercase hex from Convert.ToHexString.
 */
using System.Security.Cryptography;

namespace Qualarex.Core.Update;

public static class FileIntegrityVerifier
{
    /// <summary>SHA-256 файла, прочитанного потоком, в виде 64 шестнадцатеричных цифр.</summary>
    public static async Task<string> ComputeSha256Async(string path)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream));
    }
}
