using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.Services;

/// <summary>
/// Lets the user pick their household's actual product (brand + photo) so the
/// app shows the product they buy, not a generic category. Searches Open Food
/// Facts, caching both the search result and each product's photo.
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

    // Shared gated client; Open Food Facts asks for an identifying User-Agent.
    private static readonly HttpClient Http = MakeClient();
    private static HttpClient MakeClient() => GatedHttp.Client(
        Connector.ProductImages,
        TimeSpan.FromSeconds(25),
        "CynoVo/1.0 (CynoVo desktop)");

    /// <summary>
    /// Up to 5 real product matches for a search term, each with a cached photo
    /// path when Open Food Facts has one. Returns an empty list on any
    /// network/parse failure.
    /// </summary>
    public async Task<List<ProductOption>> SearchAsync(string term)
    {
        var results = new List<ProductOption>();
        try
        {
            // Lowercasing the key makes "Eggs" and "eggs" share one cached response for thirty
            // days.
            string cacheKey = "off:" + term.ToLowerInvariant();
            string? json = _db.GetCache(cacheKey, TimeSpan.FromDays(30));
            if (json == null)
            {
                string url =
                    "https://world.openfoodfacts.org/cgi/search.pl?action=process&json=1&page_size=5"
                    + "&fields=product_name,brands,image_front_small_url"
                    + "&search_simple=1&search_terms=" + Uri.EscapeDataString(term);
                json = await Http.GetStringAsync(url);
                // The raw response is cached before parsing, so a body that fails to parse stays
                // cached and returns an empty list until it expires.
                _db.SetCache(cacheKey, json);
            }

            using var doc = JsonDocument.Parse(json);
            JsonElement products = doc.RootElement.GetProperty("products");
            foreach (JsonElement p in products.EnumerateArray())
            {
                string? name = p.TryGetProperty("product_name", out JsonElement nameEl) ? nameEl.GetString() : null;
                // Products with no usable name are skipped and do not count toward the limit of
                // five.
                if (string.IsNullOrWhiteSpace(name)) continue;
                string brand = p.TryGetProperty("brands", out JsonElement brandEl) ? brandEl.GetString() ?? "" : "";
                string? imageUrl = p.TryGetProperty("image_front_small_url", out JsonElement imgEl) ? imgEl.GetString() : null;

                string? localPath = null;
                if (!string.IsNullOrWhiteSpace(imageUrl))
                    localPath = await CacheImageAsync(imageUrl);

                // The brands field can list several brands separated by commas; only the first is
                // kept, e.g. "Kroger, Simple Truth" gives "Kroger".
                results.Add(new ProductOption(name, brand.Split(',')[0].Trim(), localPath));
                if (results.Count >= 5) break;
            }
        }
        catch
        {
            // Offline or schema change — caller handles the empty list.
        }
        return results;
    }

    private async Task<string?> CacheImageAsync(string url)
    {
        try
        {
            // The file name is the MD5 hex of the URL, so the same URL always maps to one file and
            // is downloaded only once.
            string file = Path.Combine(_imageDir, Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(url))) + ".jpg");
            if (File.Exists(file)) return file;
            byte[] bytes = await Http.GetByteArrayAsync(url);
            await File.WriteAllBytesAsync(file, bytes);
            return file;
        }
        catch
        {
            // A failed download returns no path while the product itself is still listed.
            return null;
        }
    }
}
