using System.IO;
using Avalonia.Media.Imaging;
using RalsaTia.Core.Model;

namespace RalsaTia.App.Editor;

/// <summary>
/// Bitmap-Cache fuer die Bildobjekte eines Fliesstexts: jedes Bild wird einmal dekodiert und,
/// schwach an seine ImageData gebunden, vorgehalten.
/// </summary>
public static class ImageCache
{
    /// <summary>
    /// ConditionalWeakTable holds each entry only while its ImageData key is alive, so a decoded
    /// bitmap is released together with the document object it came from.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ImageData, Bitmap> Cache = new();

    public static Bitmap? Get(ImageData? data)
    {
        if (data == null) return null;
        if (Cache.TryGetValue(data, out var cached)) return cached;
        Bitmap? bmp;
        try
        {
            using var ms = new MemoryStream(data.Bytes);
            // Dekodieren ist aufwaendig (v.a. Pano-TIFF): grosse Bilder deutlich
            // kleiner dekodieren als im Dokument hinterlegt.
            bmp = ImageInfo.TryRead(data.Bytes, out var iw, out _, out _, out _) && iw > 2400
                ? Bitmap.DecodeToWidth(ms, 2400, BitmapInterpolationMode.HighQuality)
                : new Bitmap(ms);
        }
        catch { bmp = null; }
        // Failed decodes are cached as null too, so a broken image is not decoded again on every
        // layout pass.
        Cache.AddOrUpdate(data, bmp);
        return bmp;
    }
}
