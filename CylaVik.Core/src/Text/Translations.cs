/*
 * Parses a comma-separated phrase table once: the first row names the languages after its key
 * column, and each later row maps a key to its phrases in that same column order.
 */
namespace CylaVik.Core.Text;

// `key,<language>,<language>,...` — one row per phrase: a language is a column.
public sealed class Translations
{
    readonly Dictionary<string, string[]> _rows;
    readonly string[] _languages;

    public Translations(string table)
    {
        // Blank lines are dropped and a trailing carriage return is cut, so Windows line endings
        // split alike; a repeated key makes ToDictionary throw.
        var rows = table.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).Select(Split).ToArray();
        _languages = rows[0][1..];
        _rows = rows[1..].ToDictionary(row => row[0], row => row[1..]);
    }

    public IReadOnlyList<string> Languages => _languages;
    public IEnumerable<string> Keys => _rows.Keys;

    // An unknown language carries the first one instead of crashing the window.
    public string Translate(string key, string language) => _rows[key][Math.Max(0, Array.IndexOf(_languages, language))];

    // A comma splits, except between quotes — which a phrase of more than one word needs
    // whenever a translation puts a comma somewhere there wasn't one.
    static string[] Split(string line)
    {
        var cells = new List<string> { "" };
        var quoted = false;
        for(var i=0; i<line.Length; i++)
        {
            var character = line[i];
            // Inside quotes a doubled quote gives one literal quote, so `"say ""hi"", then"`
            // becomes the single cell `say "hi", then`.
            if(character == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { cells[^1] += '"'; i++; }
            else if(character == '"') quoted = !quoted;
            else if(character == ',' && !quoted) cells.Add("");
            else cells[^1] += character;
        }
        return cells.ToArray();
    }
}
