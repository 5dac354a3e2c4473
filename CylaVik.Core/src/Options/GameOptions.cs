/*
 * Holds the player's language and graphics choices. Each value is read from the settings file on
 * its own, so one bad entry falls back to its default alone, and all five are written back before
 * a single save.
 */
using System.Globalization;

namespace CylaVik.Core.Options;

public sealed record GameOptions(
	string Language = "pt_BR",
	GraphicsQuality Quality = GraphicsQuality.High,
	bool IsFullscreen = false,
	bool IsSynchronized = true,
	int FrameLimit = 60)
{
public static readonly int[] FrameLimits = [30, 60, 120, 144, 0];

	public static GameOptions Read(SettingsFile file)
	{
		var defaults = new GameOptions();
		return new(
			file.Read("interface", "language")?.Trim('"') ?? defaults.Language,
			Enum.TryParse<GraphicsQuality>(file.Read("graphics", "quality")?.Trim('"'), out var quality) && Enum.IsDefined(quality) ? quality : defaults.Quality,
			ReadFlag(file, "fullscreen", defaults.IsFullscreen),
			ReadFlag(file, "vsync", defaults.IsSynchronized),
			int.TryParse(file.Read("graphics", "frame_limit"), out var frames) && FrameLimits.Contains(frames) ? frames : defaults.FrameLimit);
	}

	public void Write(SettingsFile file)
	{
		file.Write("interface", "language", "\"" + Language + "\"");
		file.Write("graphics", "quality", $"\"{Quality}\"");
		file.Write("graphics", "fullscreen", IsFullscreen ? "true" : "false");
		file.Write("graphics", "vsync", IsSynchronized ? "true" : "false");
		file.Write("graphics", "frame_limit", FrameLimit.ToString(CultureInfo.InvariantCulture));
		file.Save();
	}

	static bool ReadFlag(SettingsFile file, string key, bool fallback) => bool.TryParse(file.Read("graphics", key), out var value) ? value : fallback;
}
