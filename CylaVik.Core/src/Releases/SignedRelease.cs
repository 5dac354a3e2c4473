/*
 * Pairs a manifest's exact JSON bytes with an ECDSA SHA-256 signature over them. Sign validates
 * and signs on the publishing side; Parse reads the envelope the server sends; Open checks the
 * signature before deserializing, then validates the manifest and requires the caller's platform.
 * JSON errors and failed checks surface as UntrustedReleaseException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CylaVik.Core.Releases;

public sealed record SignedRelease(byte[] Manifest, byte[] Signature)
{
	/// <summary>
	/// With these options a missing constructor parameter or a null in a non-nullable member throws
	/// JsonException, which Parse and Open turn into a rejection.
	/// </summary>
	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
	{
		RespectNullableAnnotations = true,
		RespectRequiredConstructorParameters = true,
	};

	const int MaxFiles = 50_000;

	public static SignedRelease Sign(ReleaseManifest manifest, ECDsa privateKey)
	{
		Validate(manifest);
		var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
		return new(bytes, privateKey.SignData(bytes, HashAlgorithmName.SHA256));
	}

	public static SignedRelease Parse(ReadOnlySpan<byte> content)
	{
		try { return JsonSerializer.Deserialize<SignedRelease>(content, Json) ?? throw new UntrustedReleaseException("empty release"); }
		catch(JsonException) { throw new UntrustedReleaseException("unreadable release"); }
	}

	public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

	public ReleaseManifest Open(ECDsa publicKey, string platform)
	{
		// The stored bytes are verified, not a re-serialized copy, so unsigned JSON is never
		// deserialized as a manifest.
		if(!publicKey.VerifyData(Manifest, Signature, HashAlgorithmName.SHA256)) throw new UntrustedReleaseException("wrong signature");

		try
		{

			var manifest = JsonSerializer.Deserialize<ReleaseManifest>(Manifest, Json) ?? throw new UntrustedReleaseException("empty manifest");
			Validate(manifest);
			if(manifest.Platform!=platform) throw new UntrustedReleaseException("release for another system");

			return manifest;
		}
		catch(JsonException) { throw new UntrustedReleaseException("unreadable manifest"); }
	}

	static void Validate(ReleaseManifest manifest)
	{
		// Paths are compared case-insensitively, so "Data/a.pak" beside "data/A.pak" shrinks the
		// set and fails the count check; the executable must still match a path exactly.
		var paths = manifest.Files.Select(file => file.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
		if(manifest.Number<=0 || manifest.Files.Count is <=0 or > MaxFiles || paths.Count!=manifest.Files.Count || !manifest.Files.All(IsValid) || !manifest.Files.Any(file => file.Path == manifest.Executable))
			throw new UntrustedReleaseException("invalid manifest");
	}

	static bool IsValid(ReleaseFile file)
		=> SafePath.IsSafe(file.Path) && file.Size>=0 && file.Sha256.Length==64 && file.Sha256.All(char.IsAsciiHexDigitLower);
}
