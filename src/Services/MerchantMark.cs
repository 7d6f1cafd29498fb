using System.Windows.Media;

namespace CynoVo.Services;

/// <summary>How a merchant is drawn: its bundled logo when there is one, else its initial on a tile colour.</summary>
public sealed record MerchantMark(ImageSource? Logo, string Initial, Brush Tile);
