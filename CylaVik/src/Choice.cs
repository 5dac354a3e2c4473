/*
 * One entry of an options list: the value it stands for, and the name shown for it, which follows
 * the language the player picks.
 */
namespace CylaVik;

public sealed class Choice(object value) : Model
{
    private string _name = "";

    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    public object Value { get; } = value;
}
