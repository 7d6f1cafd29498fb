using System.IO;
using System.Net.Http;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services;

public record ProductOption(string Name, string Brand, string? ImagePath);

/// <summary>
/// Comparison Shopper's two network calls in one place: a product search (returns matching
/// products with a picture URL, cached 30 days) and a one-off thumbnail download (cached on
/// disk so a second open is instant and works offline). Both fail soft — a bad search yields
/// nothing to pick and a bad download yields no picture, never an error dialog.
/// </summary>
public class ProductImageService
{
    private readonly Db _db;
    private readonly string _imageDir;

    public ProductImageService(Db db)
    {
        _db = db;
        _imageDir = Path.Combine(AppPaths.Cache, "products");
        Directory.CreateDirectory(_imageDir);
    }

    /// <summary>Open Food Facts has packaged-food products and CDN photos; a wrong guess just means no thumbnail.</summary>
    private static readonly HttpClient Http = MakeClient();

    /// <summary>
    /// One shared client serves every instance for both searches and thumbnail downloads.
    /// </summary>
    private static HttpClient MakeClient() =>
        GatedHttp.Client(Connector.ProductImages, TimeSpan.FromSeconds(25),
            "CynoVo/1.0 (CynoVo desktop)");

    public async Task<List<ProductOption>> SearchAsync(string term)
    {
        var results = new List<ProductOption>();
        try
        {
            // The term is lower-cased so "Milk" and "milk" share one cached response.
            var key = "off:" + term.ToLowerInvariant();
            var json = _db.GetCache(key, TimeSpan.FromDays(30));
            if (json is null)
            {
                // The ProductSearchUrl setting, by default the public host.
                var url = _db.GetSetting("ProductSearchUrl", "https://world.openfoodfacts.org").TrimEnd('/') + "/cgi/search.pl?action=process&json=1&page_size=5"
                    + "&fields=product_name,brands,image_front_small_url&search_simple=1&search_terms="
                    + Uri.EscapeDataString(term);
                json = await Http.GetStringAsync(url);
                // Only a response that downloaded without throwing reaches the cache; a failed
                // request caches nothing.
                _db.SetCache(key, json);
            }
            using var doc = JsonDocument.Parse(json);
            // A response without "products" throws here and is caught, giving an empty list.
            foreach (var p in doc.RootElement.GetProperty("products").EnumerateArray())
            {
                var name = p.TryGetProperty("product_name", out var n) ? n.GetString() : null;
                if (string.IsNullOrWhiteSpace(name)) continue;
                var brand = p.TryGetProperty("brands", out var b) ? b.GetString() ?? "" : "";
                var img = p.TryGetProperty("image_front_small_url", out var i) ? i.GetString() : null;
                string? local = null;
                // Thumbnails download one at a time before the next product is read, so uncached
                // pictures add up.
                if (!string.IsNullOrWhiteSpace(img)) local = await CacheImageAsync(img!);
                // Only the first of comma-separated brands is kept, e.g. "Kraft, Heinz" becomes
                // "Kraft".
                results.Add(new ProductOption(name!, brand.Split(',')[0].Trim(), local));
                // Caps at five even if more come back; nameless products don't count toward it.
                if (results.Count >= 5) break;
            }
        }
        catch { /* network failure = no results, not an error dialog */ }
        return results;
    }

    private async Task<string?> CacheImageAsync(string url)
    {
        try
        {
            // The file name is the hex MD5 of the URL, so the same URL always maps to the same
            // file. It always ends in ".jpg".
            var file = Path.Combine(_imageDir,
                Convert.ToHexString(System.Security.Cryptography.MD5.HashData(
                    System.Text.Encoding.UTF8.GetBytes(url))) + ".jpg");
            // An existing file is reused without a download, which lets a second open work
            // offline.
            if (File.Exists(file)) return file;
            var bytes = await Http.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(file, bytes);
            return file;
        }
        catch { return null; }
    }
}
