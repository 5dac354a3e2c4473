/*
 * Fetches the release description and the hash-named game files from a server reached only over
 * HTTPS or loopback. Both go through one copy loop that caps the byte count and gives up when no
 * data arrives for thirty seconds. GetLatest buffers the description in memory for
 * SignedRelease.Parse, while Download streams straight into the caller's stream.
 */
namespace CylaVik.Core.Releases;

public sealed class ReleaseServer(HttpClient http)
{
	const int MaxReleaseBytes = 16 * 1024 * 1024;

	const int BufferBytes = 128 * 1024;

	static readonly TimeSpan StallLimit = TimeSpan.FromSeconds(30);

	readonly HttpClient _http = http.BaseAddress is not {} address || (address.Scheme != Uri.UriSchemeHttps && !address.IsLoopback)
		? throw new ArgumentException("Releases only travel over HTTPS.", nameof(http))
		: http;

	public async Task<SignedRelease> GetLatest(string platform, CancellationToken cancellation)
	{
		using var content = new MemoryStream();
		await Copy($"{platform}/release.json", content, MaxReleaseBytes, _ => { }, cancellation);
		// GetBuffer can be longer than what was written, so only the first Length bytes are
		// parsed.
		return SignedRelease.Parse(content.GetBuffer().AsSpan(0, (int)content.Length));
	}

	public Task Download(ReleaseFile file, Stream destination, Action<int> received, CancellationToken cancellation)
		=> Copy($"files/{file.Sha256}", destination, file.Size, received, cancellation);

	// `received` counts every byte that arrived.
	async Task Copy(string path, Stream destination, long limit, Action<int> received, CancellationToken cancellation)
	{
		using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		stall.CancelAfter(StallLimit);
		try
		{
			using var response = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, stall.Token);
			response.EnsureSuccessStatusCode();
			await using var source = await response.Content.ReadAsStreamAsync(stall.Token);
			var buffer = new byte[BufferBytes];
			long total = 0;

			int count;
			while((count = await source.ReadAsync(buffer, stall.Token))>0)
			{
				total += count;
				// The check runs before writing, so the destination never gets more than limit
				// bytes.
				if(total>limit) throw new UntrustedReleaseException("larger than announced");
				await destination.WriteAsync(buffer.AsMemory(0, count), stall.Token);
				received(count);
				// Each chunk restarts the thirty-second clock, which also covered the wait for
				// headers, so a slow but steady transfer never trips it.
				stall.CancelAfter(StallLimit);
			}
		}

		// A server that stops talking is indistinguishable from a slow one until the clock
		// runs out, and the caller should hear "stalled", not "cancelled".
		catch(OperationCanceledException) when(!cancellation.IsCancellationRequested)
		{ throw new HttpRequestException("The server stopped answering."); }
	}
}
