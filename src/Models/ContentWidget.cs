namespace CynoVo.Models;

/// <summary>
/// One piece of a widget's built-in page, with its template, tile size and the pages it
/// appears on.
/// </summary>
public sealed record ContentWidget(
    string    Key,
    string    Name,
    string    Blurb,
    string    TemplateKey,
    TileWidth Width,
    TileHeight Height,
    string[]  Pages);
