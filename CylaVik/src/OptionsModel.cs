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
        Translate();
    }

    /// <summary>Every text of the window has to be read again.</summary>
    public event Action? LanguageChanged;

    public Texts Texts { get; private set; } = null!;

    // The lists stay the same for good, and only their names change with the language: a combo
    // box whose list is replaced picks its old selection again.
    public IReadOnlyList<Choice> Languages { get; } = [.. Texts.Table.Languages.Select(language => new Choice(language))];

    public IReadOnlyList<Choice> Qualities { get; } = [.. Enum.GetValues<GraphicsQuality>().Select(quality => new Choice(quality))];

    public IReadOnlyList<Choice> FrameLimits { get; } = [.. GameOptions.FrameLimits.Select(limit => new Choice(limit))];

    // A combo box hands back no selection while it has no list yet; that is no choice of the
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
        if (options.Language != language)
        {
            Translate();
            LanguageChanged?.Invoke();
        }

        Notify();
    }

    private void Translate()
    {
        Texts = new(_options.Language);
        foreach (var choice in Languages.Concat(Qualities).Concat(FrameLimits))
        {
            choice.Name = choice.Value switch
            {
                // 0 is no limit at all.
                0 => Texts["UNLIMITED"],
                int limit => limit.ToString(),
                var value => Texts[value.ToString()!.ToUpperInvariant()]
            };
        }
    }
}
