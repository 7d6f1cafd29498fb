using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using CynoVo.Data;
using CynoVo.Models;
using CynoVo.Services;

namespace CynoVo.ViewModels;

/// <summary>
/// View model for the doc-tags panel: a filtered picker over a tag library or a field
/// library, +Add (top level or placed under a parent), removable chips, and load/save
/// per document. One class serves both tags and fields so the panel UI is identical.
/// </summary>
public partial class TagPickerViewModel : ObservableObject
{
    readonly Db _db;
    readonly string _table;   // "TagDefs" or "FieldDefs"
    [ObservableProperty] private string _addLabel;

    public TagPickerViewModel(Db db, string defTable, string docKind)
    {
        _db = db; _table = defTable; DocKind = docKind;
        // Any table name other than exactly "FieldDefs" is treated as a tag library, so chips
        // carry no values.
        IsFieldMode = defTable == "FieldDefs";
        AddLabel = IsFieldMode ? "＋ Add field" : "＋ Add tag";
        ReloadDefs();
    }

    public string DocKind { get; }
    public bool IsFieldMode { get; }

    public ObservableCollection<AppliedChip> Applied { get; } = new();
    public ObservableCollection<PickerNode> Filtered { get; } = new();
    public ObservableCollection<PickerNode> ParentChoices { get; } = new();

    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isPopupOpen;

    // New-item creation
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private PickerNode? _newParent;

    /// <summary>
    /// When set, choosing a tag reports it to the host and closes the popup instead of
    /// adding an applied chip.
    /// </summary>
    public Action<TagDef>? InstantPick { get; set; }

    /// <summary>Fired after a chip is added or removed.</summary>
    public event Action? AppliedChanged;

    List<TagDef> _defs = new();
    Dictionary<long, TagDef> _index = new();

    public IReadOnlyList<long> SelectedTagIds => Applied.Select(c => c.Id).ToList();

    /// <summary>
    /// Load an explicit set of applied ids, skipping any that are not in the current library.
    /// </summary>
    public void LoadTagIds(IEnumerable<long> ids)
    {
        // The library is reloaded first because PathOf reads the index both for sorting and for
        // the chip path. Ids not found are sorted with whatever path PathOf gives and then
        // dropped.
        ReloadDefs();
        Applied.Clear();
        foreach (long id in ids.OrderBy(PathOf))
            if (_index.ContainsKey(id))
                Applied.Add(new AppliedChip { Id = id, Path = PathOf(id), IsField = IsFieldMode });
    }

    /// <summary>Load this doc's current applied tags/fields.</summary>
    public void Load(long docId)
    {
        ReloadDefs();
        Applied.Clear();
        if (IsFieldMode)
        {
            foreach (var kv in _db.GetDocFields(DocKind, docId).OrderBy(kv => PathOf(kv.Key)))
                Applied.Add(new AppliedChip { Id = kv.Key, Path = PathOf(kv.Key), IsField = true, Value = kv.Value });
        }
        else
        {
            // Tag chips here are created without IsField, since this branch only runs in tag mode.
            foreach (long id in _db.GetDocTagIds(DocKind, docId).OrderBy(PathOf))
                Applied.Add(new AppliedChip { Id = id, Path = PathOf(id) });
        }
    }

    /// <summary>Replace the doc's tags/fields with the current chips.</summary>
    public void Save(long docId)
    {
        // This replaces the doc's whole set with the current chips, so an empty Applied clears
        // every tag or field on the doc.
        if (IsFieldMode)
            _db.SetDocFields(DocKind, docId, Applied.Select(c => new KeyValuePair<long, string>(c.Id, c.Value)));
        else
            _db.SetDocTags(DocKind, docId, Applied.Select(c => c.Id));
    }

    /// <summary>
    /// Only the last path segment is shown, so "Food › Groceries" appears as "Groceries".
    /// </summary>
    public string AppliedSummary =>
        string.Join(", ", Applied.Select(c => c.Path.Split(" › ").Last()));

    [RelayCommand]
    private void Apply(PickerNode node)
    {
        if (node.Def == null) return;
        // Instant-pick mode never touches Applied and does not raise AppliedChanged.
        if (InstantPick != null) { InstantPick(node.Def); IsPopupOpen = false; return; }
        // A def that is already applied is ignored, so chips stay unique by id.
        if (Applied.Any(c => c.Id == node.Def.Id)) return;
        Applied.Add(new AppliedChip { Id = node.Def.Id, Path = PathOf(node.Def.Id), IsField = IsFieldMode });
        AppliedChanged?.Invoke();
    }

    [RelayCommand]
    private void Remove(AppliedChip chip)
    {
        Applied.Remove(chip);
        AppliedChanged?.Invoke();
    }

    [RelayCommand]
    private void CreateNew()
    {
        var name = NewName.Trim();
        if (name.Length == 0) return;

        // A null parent, which is the "(top level)" choice, creates the def at the root.
        long id = _db.EnsureDef(_table, name, NewParent?.Def?.Id);
        NewName = "";
        // The reload must happen before the index lookup below, or the new id would be missing
        // from _index.
        ReloadDefs();
        RebuildFiltered();

        var def = _index[id];
        if (InstantPick != null) { InstantPick(def); IsPopupOpen = false; return; }
        if (!Applied.Any(c => c.Id == id))
        {
            Applied.Add(new AppliedChip { Id = id, Path = PathOf(id), IsField = IsFieldMode });
            AppliedChanged?.Invoke();
        }
    }

    /// <summary>Parent choices: "(top level)" plus every def indented by depth.</summary>
    void ReloadDefs()
    {
        _defs = _db.GetDefs(_table);
        _index = TagTree.Index(_defs);

        // The parent id is captured before the list is rebuilt. Afterwards the matching new node
        // is selected, or "(top level)" if that parent no longer exists.
        long? selectedParentId = NewParent?.Def?.Id;
        ParentChoices.Clear();
        ParentChoices.Add(new PickerNode { Def = null, Display = "(top level)" });
        foreach (var (d, depth) in TagTree.Flatten(_defs))
            ParentChoices.Add(new PickerNode { Def = d, Depth = depth, Display = new string(' ', depth * 3) + d.Name });

        // ParentChoices[0] always exists because "(top level)" is added first.
        NewParent = ParentChoices.FirstOrDefault(p => p.Def?.Id == selectedParentId) ?? ParentChoices[0];
    }

    /// <summary>Empty filter = full tree (parents then their children). Non-empty = flat path matches.</summary>
    void RebuildFiltered()
    {
        Filtered.Clear();
        var q = SearchText.Trim();
        if (q.Length == 0)
        {
            foreach (var (d, depth) in TagTree.Flatten(_defs))
                Filtered.Add(new PickerNode { Def = d, Depth = depth, Display = d.Name });
        }
        else
        {
            // The match runs case-insensitively over the full path, so "groc" finds "Food ›
            // Groceries", and a parent's name matches all its children.
            foreach (var (d, path) in _defs.Select(d => (d, path: PathOf(d.Id))).Where(x => x.path.Contains(q, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.path, StringComparer.OrdinalIgnoreCase))
                Filtered.Add(new PickerNode { Def = d, Depth = 0, Display = path });
        }
    }

    string PathOf(long id) => TagTree.Path(id, _index, " › ");

    partial void OnSearchTextChanged(string value) => RebuildFiltered();

    partial void OnIsPopupOpenChanged(bool value)
    {
        // Defs are refreshed only when the popup opens, to pick up changes made elsewhere.
        if (value) { ReloadDefs(); RebuildFiltered(); }
    }
}
