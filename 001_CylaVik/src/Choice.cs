/*
 * One entry of an options list: the name shown, and the value it stands for. Two entries with the
 * same name and value are equal, so a list built again still finds the selected one.
 */
namespace CylaVik;

public sealed record Choice(string Name, object Value);
