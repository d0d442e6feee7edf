using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using RalsaTia.Core.Docx;

namespace RalsaTia.Core.Model;

// The parts of the model that only the WPF build has: decoding pictures for display, and the
// document copy that the Linux build's own FlowDocument brings as an instance method.
public static partial class FlowFactory
{
    /// <summary>Dekodiert Bilddaten für die Anzeige; null, wenn WPF das Format nicht lesen kann.</summary>
    public static BitmapSource? Decode(byte[] bytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream at once, so nothing keeps it open.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            // WIC reports unreadable data in several ways (NotSupported, FileFormat, COM errors).
            return null;
        }
    }

    static partial void SetSource(Image img, byte[] bytes) => img.Source = Decode(bytes);
}

public static class FlowDocumentExtensions
{
    /// <summary>
    /// Deep copy through a DOCX round trip, as PagedDocument.Prepare makes its copy: styles (the
    /// paragraph tags), lists, tables and pictures come back as the program saves them.
    /// </summary>
    public static FlowDocument Clone(this FlowDocument source) =>
        DocxReader.Read(DocxWriter.Write(source, new DocumentSettings())).Document;
}
