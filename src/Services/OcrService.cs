/*
 * Turns a file into plain text with Tesseract OCR: a PDF is rendered to page images that are
 * recognized one by one and joined, while any other file is loaded directly as a single image.
 */
using System.IO;
using System.Text;
using Tesseract;

namespace CynoVo.Services;

public partial class OcrService
{
    public string ExtractText(string filePath)
    {
        // Lowercasing makes ".PDF" take the PDF path too.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        
        // The English engine is built and disposed on every call.
        using var engine = new TesseractEngine(AppPaths.TessData, "eng", EngineMode.LstmOnly);
        engine.DefaultPageSegMode = PageSegMode.Auto;
        
        if (extension == ".pdf")
        {
            var sb = new StringBuilder();
            foreach (var pageBytes in PdfRasterizer.RenderPages(filePath, 3))
            {
                using var pix = Pix.LoadFromMemory(pageBytes);
                using var page = engine.Process(pix);
                // Each page's text ends on its own line in the result.
                sb.AppendLine(page.GetText());
            }
            return sb.ToString();
        }
        else
        {
            using var pix = Pix.LoadFromFile(filePath);
            using var page = engine.Process(pix);
            return page.GetText();
        }
    }
}
