/*
 * Loads an embedded tab-separated item list once, on first access to Entries, and exposes it as a
 * read-only list of entries. The first line is skipped as a header and blank lines are ignored.
 * Every other line must have exactly three fields, the first being a six-digit hex code. Codes are
 * lower-cased and must be unique. Any bad line throws InvalidDataException on that first access.
 */
using System.Text;

namespace Qualarex.Core.Configuration;

/// <summary>
/// Read-only catalogue of PSOBB item identifiers embedded in the assembly.
/// </summary>
public static class LootItemCatalog
{
    /// <summary>
    /// ExecutionAndPublication runs ReadEntries at most once, even when several threads touch
    /// Entries at the same time. If ReadEntries throws, Lazy caches that exception and rethrows it
    /// on every later access.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<LootItemEntry>> EntriesHolder =
        new(ReadEntries, LazyThreadSafetyMode.ExecutionAndPublication);

    public static IReadOnlyList<LootItemEntry> Entries => EntriesHolder.Value;

    /// <summary>
    /// True only for exactly six hex digits in either case. A null code gives false, because
    /// null?.Length compared with 6 is false.
    /// </summary>
    public static bool IsItemCode(string? code) =>
        code?.Length == 6 && code.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    private static IReadOnlyList<LootItemEntry> ReadEntries()
    {
        using var stream = typeof(LootItemCatalog).Assembly.GetManifestResourceStream(
                               "Qualarex.Core.Resources.ItemNames.tsv")
                           ?? throw new InvalidDataException("В лаунчере отсутствует каталог предметов.");
        using var reader = new StreamReader(stream, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);

        var result = new List<LootItemEntry>(1024);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? line;
        var first = true;
        while ((line = reader.ReadLine()) is not null)
        {
            // The header line is dropped without any check on its content.
            if (first) { first = false; continue; }
            if (line.Length == 0) continue;
            var fields = line.Split('\t');
            if (fields.Length != 3 || !IsItemCode(fields[0]))
                throw new InvalidDataException("Повреждена запись каталога: " + line);
            // Lower-casing before the duplicate check makes "0A1B2C" and "0a1b2c" count as the
            // same code, so the second one throws.
            var code = fields[0].ToLowerInvariant();
            if (!seen.Add(code)) throw new InvalidDataException("Повтор HEX-кода: " + code);
            result.Add(new LootItemEntry(code, fields[1], fields[2]));
        }

        return result;
    }
}
