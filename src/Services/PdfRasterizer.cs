using Docnet.Core;
using Docnet.Core.Models;
using SkiaSharp;

namespace CynoVo.Services;

/// <summary>Renders PDF pages into PNG bytes using Docnet (PDFium) - no external poppler/ghostscript needed.</summary>
public static class PdfRasterizer
{
    /// <summary>
    /// These are the target dimensions handed to Docnet; the real pixel size is read back from each
    /// page.
    /// </summary>
    private const int RenderWidth = 1600;
    private const int RenderHeight = 2800;

    public static List<byte[]> RenderPages(string pdfPath, int maxPages = 3)
    {
        var pages = new List<byte[]>();
        using var docReader = DocLib.Instance.GetDocReader(pdfPath, new PageDimensions(RenderWidth, RenderHeight));
        var count = Math.Min(docReader.GetPageCount(), maxPages);
        for (int i = 0; i < count; i++)
        {
            using var page = docReader.GetPageReader(i);
            var bgra = page.GetImage();                 // BGRA, 4 bytes/px
            int w = page.GetPageWidth(), h = page.GetPageHeight();

            // Docnet leaves the page background fully transparent, which the OCR would read as black.
            // Turn fully transparent pixels into opaque white before handing the engine anything.
            for (int p = 0; p < bgra.Length; p += 4)
            {
                // Only fully transparent pixels are whitened. Partly transparent antialiased edges
                // keep their colour.
                if (bgra[p + 3] == 0)
                {
                    bgra[p] = bgra[p + 1] = bgra[p + 2] = 255;
                    bgra[p + 3] = 255;
                }
            }

            // The BGRA layout returned by GetImage, four bytes per pixel, encoded as PNG.
            using var image = SKImage.FromPixelCopy(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul), bgra, w * 4);
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            pages.Add(png.ToArray());
        }
        return pages;
    }
}
