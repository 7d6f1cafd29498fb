/*
 * Binds one connector's on/off switch in Settings to the stored plug state, and writes each change
 * back through ConnectionCenter.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CynoVo.Data;
using CynoVo.Services.Security;

namespace CynoVo.ViewModels;

/// <summary>One connector in Settings ▸ Connections: its plug, in or pulled.</summary>
public partial class PlugRow : ObservableObject
{
    private readonly Db _db;

    public PlugRow(Db db, Connector connector)
    {
        _db = db;
        Connector = connector;
        // This sets the backing field rather than IsPlugged, so loading the stored state does not
        // call SetPlugged and write it straight back.
        _isPlugged = ConnectionCenter.IsPlugged(db, connector);
    }

    public Connector Connector { get; }

    [ObservableProperty] private bool _isPlugged;

    partial void OnIsPluggedChanged(bool value) => ConnectionCenter.SetPlugged(_db, Connector, value);
}
