namespace CynoVo.Stubs;

/// <summary>
/// Stands in for Google Sheets' CSV export of a sheet shared by link
/// (GET /spreadsheets/d/{id}/export?format=csv&amp;gid=N). It serves the sheets it holds as files,
/// data/sheets/{id}.csv (tab 0) or data/sheets/{id}-{gid}.csv; any other sheet is not shared, and
/// gets the sign-in page Google answers with.
/// </summary>
public static class Sheets
{
    public static void MapSheets(this WebApplication app)
    {
        app.MapGet("/spreadsheets/d/{id}/export", (string id, string? format, string? gid) =>
        {
            if (format != "csv") return Results.BadRequest("Only format=csv is exported here.");
            if (id.Any(c => !char.IsLetterOrDigit(c) && c is not '-' and not '_')) return Results.NotFound();
            var name = gid is null or "0" ? id : $"{id}-{gid}";
            var file = Path.Combine(StubServer.DataFolder, "sheets", name + ".csv");
            return File.Exists(file)
                ? Results.Text(File.ReadAllText(file), "text/csv")
                : Results.Content("<html><body>Sign in to continue to Sheets</body></html>", "text/html");
        });
    }
}
