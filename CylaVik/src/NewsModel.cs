/*
 * One post of the news panel: its title, date and picture, and the page on the site it opens.
 */
using Avalonia.Media.Imaging;
using CylaVik.Core.News;

namespace CylaVik;

public sealed class NewsModel(NewsPost post, Uri page) : Model
{
    public string Title => post.Title;

    public string Date => post.Date;

    /// <summary>Null until an image arrives, and for good when none does.</summary>
    public Bitmap? Picture { get; private set; }

    public Command Open { get; } = new(() => Desktop.Open(page));

    public void Show(byte[] image)
    {
        try
        {
            Picture = new Bitmap(new MemoryStream(image));
            Notify(nameof(Picture));
        }
        catch (ArgumentException)
        {
            // The bytes are not a picture, so the post goes on without one.
        }
    }
}
