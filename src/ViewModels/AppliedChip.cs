/*
 * Carries an init-only id, field flag and path alongside a bindable, change-notifying value.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

public partial class AppliedChip : ObservableObject
{
    public long Id { get; init; }
    public bool IsField { get; init; }
    public string Path { get; init; } = "";
    /// <summary>
    /// The toolkit generates a public Value property that raises change notifications when set.
    /// </summary>
    [ObservableProperty]
    private string _value = "";
}
