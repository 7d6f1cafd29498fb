using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Data;

namespace CynoVo.ViewModels;

/// <summary>How a document pane lays its documents out: a details grid or tiles of three sizes.</summary>
public enum DocLayout { Details, SmallTiles, MediumTiles, LargeTiles }

/// <summary>
/// The layout of one document pane, shared by its browser and its switcher, and remembered in the
/// settings under the pane's name.
/// </summary>
public partial class DocumentViewOptions : ObservableObject
{
    private readonly Db _db;
    private readonly string _key;

    public DocumentViewOptions(Db db, string pane, DocLayout fallback)
    {
        _db = db;
        _key = "DocView." + pane;
        _layout = Enum.TryParse<DocLayout>(db.GetSetting(_key, ""), out var saved) ? saved : fallback;
    }

    public DocLayout[] Layouts { get; } = Enum.GetValues<DocLayout>();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDetails), nameof(TileWidth))]
    private DocLayout _layout;

    public bool IsDetails => Layout == DocLayout.Details;
    public double TileWidth => Layout switch { DocLayout.SmallTiles => 140, DocLayout.LargeTiles => 280, _ => 200 };

    partial void OnLayoutChanged(DocLayout value) => _db.SetSetting(_key, value.ToString());
}
