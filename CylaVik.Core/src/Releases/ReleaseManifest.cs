namespace CylaVik.Core.Releases;

// Everything the launcher is entitled to write on its player's disk appears in here.
// Any shape it doesn't like rejects the whole release, not just the parts of it that don't fit.
public sealed record ReleaseManifest(
	int Number,
	string Version,
	string Platform,
	string LauncherVersion,
	string Executable,
	IReadOnlyList<ReleaseFile> Files);
