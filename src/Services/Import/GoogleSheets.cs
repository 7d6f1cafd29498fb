using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using CynoVo.Services.Security;

namespace CynoVo.Services.Import;

/// <summary>
/// A Google Sheet the person shares by link, read as a table through the sheet's CSV export. The
/// host is the SheetsUrl setting, whose default is Google's own.
/// </summary>
public static class GoogleSheets
{
    public const string HostSetting = "SheetsUrl";
    public const string DefaultHost = "https://docs.google.com";

    private static readonly Regex SheetRx = new(
        @"^https?://docs\.google\.com/spreadsheets/(?:u/\d+/)?d/(?<id>[A-Za-z0-9_-]{10,})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex GidRx = new(@"[#?&]gid=(?<gid>\d+)", RegexOptions.Compiled);

    public static bool LooksLikeSheetUrl(string url) => SheetRx.IsMatch((url ?? "").Trim());

    /// <summary>The rows of the sheet (the tab the link points at, else the first).</summary>
    public static async Task<TableData> FetchAsync(string url)
    {
        var m = SheetRx.Match((url ?? "").Trim());
        if (!m.Success) throw new ArgumentException("That isn't a Google Sheets link.");
        var id = m.Groups["id"].Value;
        var gid = GidRx.Match(url!) is { Success: true } g ? g.Groups["gid"].Value : "0";

        var host = ConnectionCenter.Setting(HostSetting, DefaultHost).TrimEnd('/');
        var export = $"{host}/spreadsheets/d/{id}/export?format=csv&gid={gid}";

        using var http = GatedHttp.Client(Connector.Sheets, TimeSpan.FromSeconds(30));
        using var response = await http.GetAsync(export);
        var text = await response.Content.ReadAsStringAsync();
        var media = response.Content.Headers.ContentType?.MediaType ?? "";

        // A sheet that isn't shared answers with a sign-in page rather than its rows.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound
            || media.Contains("html", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Google wouldn't hand over that sheet. Open it, choose Share ▸ “Anyone with the link can view”, and paste the link again.");
        response.EnsureSuccessStatusCode();

        return new TableData
        {
            Rows = DelimitedTable.Split(text, ','),
            Format = "Google Sheet",
            Detail = gid == "0" ? "" : $"tab {gid}",
            Text = text,
        };
    }
}
