using System.IO;
namespace CynoVo.Services;

/// <summary>
/// Copies a selected receipt image or PDF into the app folder so the record still works if the
/// original is moved or deleted. For a PDF the picture kept is its first page, rendered to PNG.
/// </summary>
public static class ImageStore
{
    public static string Save(string sourcePath)
    {
        Directory.CreateDirectory(AppPaths.Images);
        // Lower-cased, so ".PDF" is still treated as a PDF and the copy is stored with a
        // lower-case extension.
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        // The name comes from local time to the millisecond. Two saves in the same millisecond
        // share a name, and the later one replaces the earlier.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmssfff");

        if (extension == ".pdf")
        {
            string name = Path.Combine(AppPaths.Images, "receipt_" + stamp + ".png");
            var rendered = PdfRasterizer.RenderPages(sourcePath, maxPages: 1);
            if (rendered.Count > 0)
                File.WriteAllBytes(name, rendered[0]);
            return name;
        }

        string target = Path.Combine(AppPaths.Images, "receipt_" + stamp + extension);
        File.Copy(sourcePath, target, overwrite: true);
        return target;
    }
}
