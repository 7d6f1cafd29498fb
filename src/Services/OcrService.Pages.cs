using System.IO;
using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using Tesseract;

namespace CynoVo.Services;

/// <summary>What a scan came to: its text, how many pages were read, and a note when pages were left unread.</summary>
public sealed record OcrScan(string Text, int PagesRead, string? TruncationNote);

public partial class OcrService
{
    /// <summary>
    /// Checks the English language data is where the engine looks for it (<see cref="AppPaths.TessData"/>).
    /// It ships with the program and is never downloaded.
    /// </summary>
    public Task EnsureReadyAsync(IProgress<string>? progress = null)
    {
        var data = Path.Combine(AppPaths.TessData, "eng.traineddata");
        if (!File.Exists(data))
            throw new FileNotFoundException($"The OCR language data isn't there ({data}).", data);
        progress?.Report("OCR ready");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The text of an image, or of the first <paramref name="maxPages"/> pages of a PDF, page by page,
    /// reporting each page as it is read.
    /// </summary>
    public OcrScan Extract(string filePath, int maxPages, IProgress<string>? progress = null)
    {
        using var engine = new TesseractEngine(AppPaths.TessData, "eng", EngineMode.LstmOnly);
        engine.DefaultPageSegMode = PageSegMode.Auto;

        if (!Path.GetExtension(filePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report("Reading the picture…");
            using var pix = Pix.LoadFromFile(filePath);
            using var page = engine.Process(pix);
            return new OcrScan(page.GetText(), 1, null);
        }

        int total;
        using (var reader = DocLib.Instance.GetDocReader(filePath, new PageDimensions(1, 1)))
            total = reader.GetPageCount();

        var sb = new StringBuilder();
        var pages = PdfRasterizer.RenderPages(filePath, maxPages);
        for (var i = 0; i < pages.Count; i++)
        {
            progress?.Report($"Reading page {i + 1} of {pages.Count}…");
            using var pix = Pix.LoadFromMemory(pages[i]);
            using var page = engine.Process(pix);
            sb.AppendLine(page.GetText());
        }

        var note = total > pages.Count
            ? $"Only the first {pages.Count} of its {total} pages were read; import the rest as a separate file."
            : null;
        return new OcrScan(sb.ToString(), pages.Count, note);
    }
}
