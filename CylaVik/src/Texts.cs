/*
 * The window's words in one language, looked up in the phrase table that ships with the launcher;
 * a language the table lacks reads the first one.
 */
using System.Reflection;
using CylaVik.Core.Text;

namespace CylaVik;

public sealed class Texts(string language)
{
    /// <summary>Read once: every language is a column of the same table.</summary>
    internal static readonly Translations Table = new(
        new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("texts.csv")!).ReadToEnd());

    public string this[string key] => Table.Translate(key, language);

    public string Repair => this["REPAIR"];

    public string Options => this["OPTIONS"];

    public string Close => this["CLOSE"];

    public string Website => this["WEBSITE"];

    public string Account => this["ACCOUNT"];

    public string News => this["NEWS"];

    public string Language => this["LANGUAGE"];

    public string Quality => this["QUALITY"];

    public string Frames => this["FRAMES"];

    public string Fullscreen => this["FULLSCREEN"];

    public string Vsync => this["VSYNC"];

    public string Folder => this["FOLDER"];

    /// <summary>Fills a phrase's {0}, {1}... placeholders in order.</summary>
    public string Format(string key, params object[] values) => string.Format(this[key], values);
}
