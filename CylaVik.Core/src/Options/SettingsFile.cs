/*
 * Keeps the settings file as its raw lines and edits single entries by section and key, so
 * untouched lines are written back as read. Read and Write both find an entry through Find.
 * Changes stay in memory until Save.
 */
namespace CylaVik.Core.Options;

/// <summary>
/// The game's Godot settings, editable without opening the game.
/// Every line is kept as read, so settings this program does not know about
/// survive a save; <see cref="Load"/> reads the file again when it may have
/// changed since.
/// </summary>
public sealed class SettingsFile
{
    private readonly string _path;
    private List<string> _lines = new();

    public SettingsFile(string path)
    {
        _path = path;
        Load();
    }

    /// <summary>Where Godot keeps this game's settings.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(OperatingSystem.IsWindows()
            ? Environment.SpecialFolder.ApplicationData
            : Environment.SpecialFolder.LocalApplicationData),
            OperatingSystem.IsWindows() ? "Godot" : "godot",
            "app_userdata", "Dalrinor", "settings.cfg");

    public void Load() =>
        _lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new();

    public string? Read(string section, string key)
    {
        int i = Find(section, key);
        if (i < 0)
            return null;
        string line = _lines[i];
        // Returns everything after the first '=', trimmed, so "volume= 0.8 " gives "0.8"; quotes
        // and other value syntax are kept as written.
        return line[(line.IndexOf('=') + 1)..].Trim();
    }

    public void Write(string section, string key, string value)
    {
        string line = $"{key}={value}";
        int i = Find(section, key);
        if (i >= 0)
        {
            _lines[i] = line;
            return;
        }
        // A new key goes right after its section header, or after the blank line that follows it,
        // so it comes before the section's existing keys.
        int header = _lines.IndexOf($"[{section}]");
        if (header < 0)
        {
            // A missing section is added at the end, set off by a blank line unless the file is
            // empty.
            _lines.AddRange(_lines.Count > 0
                ? new[] { "", $"[{section}]", "", line }
                : new[] { $"[{section}]", "", line });
            return;
        }
        _lines.Insert(header + 1 < _lines.Count && _lines[header + 1].Length == 0
            ? header + 2 : header + 1, line);
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // The write goes to a ".new" file that then replaces the original, so a failed write
        // leaves the previous settings intact.
        File.WriteAllLines(_path + ".new", _lines);
        File.Move(_path + ".new", _path, true);
    }

    //////////////////////////////////////////////////////////////////////////////
    //// Internals
    //////////////////////////////////////////////////////////////////////////////

    private int Find(string section, string key)
    {
        // The header must match a whole line exactly, and the scan stops at the next line starting
        // with '['. A key matches only as an ordinal "key=" prefix, so "key = value" with spaces
        // is not found.
        int start = _lines.IndexOf($"[{section}]");
        for (int i = start + 1;
            start >= 0 && i < _lines.Count && !_lines[i].StartsWith('[');
            i++)
        {
            if (_lines[i].StartsWith(key + "=", StringComparison.Ordinal))
                return i;
        }
        return -1;
    }
}
