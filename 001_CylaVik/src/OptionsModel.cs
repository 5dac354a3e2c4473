/*
 * The options panel: the game's language and graphics settings as lists and check boxes. Each
 * change is written to the game's settings file at once, so the game reads it on its next start;
 * Reload takes what the game itself wrote there in the meantime.
 */
using CylaVik.Core.Options;

namespace CylaVik;

public sealed class OptionsModel : Model
{
    private readonly SettingsFile _file;
    private GameOptions _options;

    public OptionsModel(SettingsFile file)
    {
        _file = file;
        _options = GameOptions.Read(file);
    }

    /// <summary>Every text of the window has to be read again.</summary>
    public event Action? LanguageChanged;

    public Texts Texts => new(_options.Language);

    public IReadOnlyList<Choice> Languages =>
        [.. Texts.Table.Languages.Select(language => new Choice(Texts[language], language))];

    public IReadOnlyList<Choice> Qualities =>
        [.. Enum.GetValues<GraphicsQuality>().Select(quality => new Choice(Texts[quality.ToString().ToUpperInvariant()], quality))];

    /// <summary>0 is no limit at all.</summary>
    public IReadOnlyList<Choice> FrameLimits =>
        [.. GameOptions.FrameLimits.Select(limit => new Choice(limit == 0 ? Texts["UNLIMITED"] : limit.ToString(), limit))];

    // A list that is replaced may hand back no selection for a moment; that is no choice of the
    // player's, so null changes nothing.
    public Choice? Language
    {
        get => Selected(Languages, _options.Language);
        set { if (value is not null) Change(_options with { Language = (string)value.Value }); }
    }

    public Choice? Quality
    {
        get => Selected(Qualities, _options.Quality);
        set { if (value is not null) Change(_options with { Quality = (GraphicsQuality)value.Value }); }
    }

    public Choice? FrameLimit
    {
        get => Selected(FrameLimits, _options.FrameLimit);
        set { if (value is not null) Change(_options with { FrameLimit = (int)value.Value }); }
    }

    public bool IsFullscreen
    {
        get => _options.IsFullscreen;
        set => Change(_options with { IsFullscreen = value });
    }

    public bool IsSynchronized
    {
        get => _options.IsSynchronized;
        set => Change(_options with { IsSynchronized = value });
    }

    public void Reload()
    {
        _file.Load();
        Show(GameOptions.Read(_file));
    }

    /// <summary>A language the table lacks shows the first, which its texts fall back to.</summary>
    private static Choice Selected(IReadOnlyList<Choice> choices, object value) =>
        choices.FirstOrDefault(choice => choice.Value.Equals(value)) ?? choices[0];

    private void Change(GameOptions options)
    {
        if (options != _options)
        {
            options.Write(_file);
            Show(options);
        }
    }

    private void Show(GameOptions options)
    {
        var language = _options.Language;
        _options = options;
        Notify();
        if (options.Language != language)
        {
            LanguageChanged?.Invoke();
        }
    }
}
