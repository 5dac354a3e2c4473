namespace CylaVik.Core.Releases;

/// <summary>
/// A path passes only if it is 1 to 240 characters and each slash-separated name is non-empty,
/// keeps to ASCII letters, digits, space, '-', '.' and '_', and so can't be "." or "..".
/// </summary>
public static class SafePath
{
	// Windows gives meaning to the device names off its own drives, so every platform
	// agrees on exactly what a delivered file is allowed to be called.
	static readonly string[] WindowsDevices = ["CON", "PRN", "AUX", "NUL", "COM", "LPT"];

	public static bool IsSafe(string path)
		=> path.Length is > 0 and <= 240 && path.Split('/').All(IsSafeName);

	static bool IsSafeName(string name)
		=> name.Length>0 && name.All(character => char.IsAsciiLetterOrDigit(character) || character is ' ' or '-' or '.' or '_') && !name.StartsWith(' ') && !name.EndsWith('.') && !name.EndsWith(' ')
			&& !WindowsDevices.Contains(name.Split('.')[0].AsSpan().TrimEnd("0123456789").ToString(), StringComparer.OrdinalIgnoreCase);
}
