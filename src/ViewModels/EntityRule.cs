using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>One entity, with the choice about it as the transaction matcher hears it — Auto (let the
/// number behind Min. match score decide), Always (on the short list no matter the score, so receipts
/// and paperwork it vouches for resolve against it), or Never (kept out entirely).</summary>
public partial class EntityRule : ObservableObject
{
    /// <summary>The entity's name, as the rest of the app spells it.</summary>
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";

    /// <summary>
    /// Compared by exact spelling when saved. "Never" and "Always" are stored, and any other text
    /// counts as Auto.
    /// </summary>
    [ObservableProperty] private string _rule = "Auto";

    /// <summary>The three answers, in the order the choice is offered.</summary>
    public string[] RuleChoices { get; } = ["Auto", "Always", "Never"];
}
