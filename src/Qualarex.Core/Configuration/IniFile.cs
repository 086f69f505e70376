/*
 * Reads and edits an INI-style settings file. Load parses every key into memory. SetString and
 * RemoveKey change that copy and also record the change, as pending values or removed keys. Save
 * re-reads the file from disk and writes only those recorded changes, keeping every other line as
 * it was. It then clears the records, so each change is written once. Sections and keys are
 * compared with ordinal, case-sensitive matching.
 */
using System.Text;

namespace Qualarex.Core.Configuration;

public class IniFile
{
    /// <summary>
    /// Section names in the order they were first seen by Load or SetString.
    /// </summary>
    private readonly List<string> _sectionOrder = new();
    private readonly Dictionary<string, Dictionary<string, string>> _data = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys deleted since the last successful Save, per section. Save drops their lines.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _removed = new(StringComparer.Ordinal);
    /// <summary>
    /// Values set since the last successful Save, per section. Save writes only these, not the
    /// whole of _data.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _pending = new(StringComparer.Ordinal);

    public IEnumerable<string> Sections => _sectionOrder;

    public void Load(string path)
    {
        // All state is reset first. Loading a missing file therefore leaves an empty object with
        // nothing to save.
        _sectionOrder.Clear();
        _data.Clear();
        _pending.Clear();
        _removed.Clear();

        if (!File.Exists(path))
            return;

        var lines = File.ReadAllLines(path, new UTF8Encoding(false));
        // Keys that appear before any header go into the unnamed section "".
        var section = "";
        EnsureSection(section);

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Comments are only recognized at the start of a trimmed line. "a=1 ;x" keeps ";x" as
            // part of the value.
            if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line[1..^1].Trim();
                EnsureSection(section);
                continue;
            }

            // Lines without '=' are ignored. If a key repeats within a section, the last value
            // wins.
            var eq = line.IndexOf('=');
            if (eq < 0)
                continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            _data[section][key] = value;
        }
    }

    /// <summary>
    /// Saves pending updates by rewriting the file while preserving the ORIGINAL FORMAT exactly.
    /// For updated settings, rewrites that key-value pair on its original line in place.
    /// Inserts new keys at the end of their designated section.
    /// </summary>
    public void Save(string path)
    {
        // Nothing is written, and the file is not touched, unless something was set or removed.
        if (_pending.Count == 0 && _removed.Count == 0)
            return;

        var originalLines = File.Exists(path) ? File.ReadAllLines(path, new UTF8Encoding(false)) : Array.Empty<string>();
        var nextLines = new List<string>(originalLines.Length + 24);

        // Tracks which pending keys were already written in place, so the append pass below skips
        // them.
        var updatedInFormat = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        var currentSection = "";

        foreach (var line in originalLines)
        {
            var trimmed = line.Trim();

            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                currentSection = trimmed[1..^1].Trim();
                nextLines.Add(line);
                continue;
            }

            var eq = trimmed.IndexOf('=');
            // This also passes through any line that starts with '=' (eq == 0), unchanged.
            if (eq < 1 || trimmed.StartsWith(";") || trimmed.StartsWith("#"))
            {
                nextLines.Add(line);
                continue;
            }

            var key = trimmed[..eq].Trim();
            // A removed key drops every line with that key in its section.
            if (_removed.TryGetValue(currentSection, out var removedKeys) && removedKeys.Contains(key))
                continue;

            if (_pending.TryGetValue(currentSection, out var sectionUpdates) &&
                sectionUpdates.TryGetValue(key, out var newValue))
            {
                if (!updatedInFormat.TryGetValue(currentSection, out var sectionRewrites))
                    updatedInFormat[currentSection] = sectionRewrites = new HashSet<string>(StringComparer.Ordinal);

                // If a key appears several times in one section, the first line is rewritten and
                // later duplicates are dropped.
                if (sectionRewrites.Add(key))
                    nextLines.Add($"{key}={newValue}");
            }
            else
            {
                nextLines.Add(line);
            }
        }

        // Pending keys that had no existing line are added here.
        foreach (var sectionEntry in _pending)
        {
            var sectionName = sectionEntry.Key;
            foreach (var kvPair in sectionEntry.Value)
            {
                if (updatedInFormat.TryGetValue(sectionName, out var sectionRewrites) && sectionRewrites.Contains(kvPair.Key))
                    continue;

                var sectionEnd = nextLines.Count;
                var sectionStart = -1;

                // Finds the first header with a matching name and the next header after it. If
                // there is no next header, sectionEnd stays at the end of the list.
                for (var i = 0; i < nextLines.Count; i++)
                {
                    var lineTrim = nextLines[i].Trim();
                    if (!(lineTrim.StartsWith("[") && lineTrim.EndsWith("]")))
                        continue;

                    if (sectionStart >= 0)
                    {
                        sectionEnd = i;
                        break;
                    }

                    if (lineTrim[1..^1].Trim() == sectionName)
                        sectionStart = i;
                }

                // A missing section gets a new header at the end of the file, preceded by a blank
                // line if needed. Later keys for it then find this header. A key in the unnamed
                // section "" is written under a "[]" header.
                if (sectionStart == -1)
                {
                    if (nextLines.Count > 0 && nextLines[^1].Length > 0)
                        nextLines.Add("");

                    nextLines.Add($"[{sectionName}]");
                    nextLines.Add($"{kvPair.Key}={kvPair.Value}");
                }
                else
                {
                    // The key is inserted just before the next header. Any trailing blank lines or
                    // comments of the section therefore come before it.
                    nextLines.Insert(sectionEnd, $"{kvPair.Key}={kvPair.Value}");
                }
            }
        }

        var fullPath = Path.GetFullPath(path);
        var dir = Path.GetDirectoryName(fullPath)!;
        Directory.CreateDirectory(dir);

        // The temp file is placed in the target's directory so that Replace or Move stays on the
        // same volume.
        var tmpPath = Path.Combine(dir, ".qualarex-" + Guid.NewGuid().ToString("N") + ".tmp");

        try
        {
            File.WriteAllText(tmpPath, string.Join(Environment.NewLine, nextLines) + Environment.NewLine, new UTF8Encoding(false));

            // File.Replace swaps the contents into the existing file. Its last argument ignores
            // metadata merge errors.
            if (File.Exists(fullPath))
                File.Replace(tmpPath, fullPath, null, true);
            else
                File.Move(tmpPath, fullPath);

            // Pending changes are cleared only after the write succeeds. If it throws, they remain
            // for a retry.
            _pending.Clear();
            _removed.Clear();
        }
        finally
        {
            // On success the temp file has already been consumed. This removes it only after a
            // failure.
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
        }
    }

    /// <summary>
    /// Returns a copy, so changes made by the caller do not affect the stored values. An unknown
    /// section gives an empty dictionary.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetSectionValues(string section)
    {
        if (!_data.TryGetValue(section, out var vals))
            return new Dictionary<string, string>(StringComparer.Ordinal);

        return new Dictionary<string, string>(vals, StringComparer.Ordinal);
    }

    public bool HasSection(string section) => _data.ContainsKey(section);

    public bool HasKey(string section, string key) =>
        _data.TryGetValue(section, out var d) && d.ContainsKey(key);

    public string? GetString(string section, string key)
    {
        if (_data.TryGetValue(section, out var vals) && vals.TryGetValue(key, out var s))
            return s;
        return null;
    }

    /// <summary>
    /// The removal is recorded even if the key is absent, and it overrides any value set earlier
    /// but not yet saved.
    /// </summary>
    public void RemoveKey(string section, string key)
    {
        if (_data.TryGetValue(section, out var vals))
            vals.Remove(key);

        if (_pending.TryGetValue(section, out var pendingVals))
            pendingVals.Remove(key);

        if (!_removed.TryGetValue(section, out var removedKeys))
            _removed[section] = removedKeys = new HashSet<string>(StringComparer.Ordinal);

        removedKeys.Add(key);
    }

    /// <summary>
    /// Clears any pending removal of the same key, so "remove, then set" saves the new value.
    /// </summary>
    public void SetString(string section, string key, string value)
    {
        if (_removed.TryGetValue(section, out var removedKeys))
            removedKeys.Remove(key);

        EnsureSection(section);
        _data[section][key] = value;

        if (!_pending.TryGetValue(section, out var updates))
            _pending[section] = updates = new Dictionary<string, string>(StringComparer.Ordinal);

        updates[key] = value;
    }

    /// <summary>
    /// Only the first sighting of a section adds it to _sectionOrder.
    /// </summary>
    private void EnsureSection(string section)
    {
        if (!_data.ContainsKey(section))
        {
            _data[section] = new Dictionary<string, string>(StringComparer.Ordinal);
            _sectionOrder.Add(section);
        }
    }
}
