/*
 * Fetches the JSON news feed and its images through one HttpClient whose base address every
 * relative path resolves against. Network, cancellation and malformed-JSON failures become an
 * empty list or null rather than exceptions.
 */
using System.Net.Http.Json;

namespace CylaVik.Core.News;

/// <summary>
/// One post of the site's news feed.
/// </summary>
public sealed record NewsPost(
    string Slug,
    string Date,
    string Title,
    string Summary,
    string Image);

/// <summary>
/// The promotion site's feed, with nothing invented when it is unavailable.
/// Unsigned, because it is text shown before the game starts rather than
/// something that changes the game's files.
/// </summary>
public sealed class NewsFeed
{
    private readonly HttpClient _site;
    private const int MaxImageBytes = 4 * 1024 * 1024;

    public NewsFeed(HttpClient site) => _site = site;

    public async Task<IReadOnlyList<NewsPost>> Load()
    {
        try
        {
            // A body of JSON null deserializes to null, which also becomes an empty list.
            return await _site.GetFromJsonAsync<NewsPost[]>("news/feed.json") ?? [];
        }
        catch (Exception exception) when (
            exception is HttpRequestException
                      or System.Text.Json.JsonException
                      or OperationCanceledException)
        {
            return [];   // An outage on the site must not stop the game opening.
        }
    }

    /// <summary>The image is fetched from the same site as the feed, and only
    /// when its announced size is within the limit.</summary>
    public async Task<byte[]?> LoadImage(NewsPost post)
    {
        try
        {
            using var response = await _site.GetAsync(
                AddressOf(post.Image), HttpCompletionOption.ResponseHeadersRead);
            // When the server announces no size, ContentLength is null and the comparison is
            // false, so the image is refused. A failed status or an announced 5 MiB also gives
            // null.
            return response.IsSuccessStatusCode
                && response.Content.Headers.ContentLength <= MaxImageBytes
                ? await response.Content.ReadAsByteArrayAsync() : null;
        }
        catch (Exception exception) when (
            exception is HttpRequestException or OperationCanceledException)
        {
            return null;
        }
    }

    /// <summary>The post's page on the site.</summary>
    public Uri PageOf(NewsPost post) => AddressOf("news/" + Uri.EscapeDataString(post.Slug));

    /// <summary>
    /// Leading slashes are trimmed so the path resolves against the base address's path rather than
    /// the host's root.
    /// </summary>
    private Uri AddressOf(string path) =>
        new(_site.BaseAddress!, path.TrimStart('/'));
}
