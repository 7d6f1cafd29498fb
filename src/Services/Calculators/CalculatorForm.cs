namespace CynoVo.Services.Calculators;

/// <param name="Step">
/// When the field has a slider range, this is the resolution of that slider's integer
/// track: the number of steps is (max - min) / step. A wide numeric field sets a coarser
/// step matched to its range.
/// </param>
/// <param name="Choices">Required for <see cref="FieldKind.Choice"/>; ignored otherwise.</param>
public sealed record FieldSpec(
    string Key,
    string Label,
    FieldKind Kind = FieldKind.Money,
    string Hint = "",
    decimal Minimum = 0,
    decimal Maximum = 0,
    decimal Step = 1,
    IReadOnlyList<FieldChoice>? Choices = null)
{
    /// <summary>True when the field has a slider range (<see cref="Minimum"/>
    /// to <see cref="Maximum"/>) instead of being type-in only.</summary>
    public bool HasSlider => Maximum > Minimum;

    public bool IsToggle => Kind == FieldKind.Toggle;
    public bool IsChoice => Kind == FieldKind.Choice;
    public bool IsDate => Kind == FieldKind.Date;
    /// <summary>
    /// Date, Toggle and Choice fields are left out of this set; each of those kinds is tested by
    /// its own flag above.
    /// </summary>
    public bool IsTyped => Kind is FieldKind.Money or FieldKind.Integer or FieldKind.Percent or FieldKind.Text;
}

public sealed record FieldChoice(string Value, string Label);

/// <summary>A titled column of fields rendered inside one card.</summary>
public sealed record FieldGroup(string Title, IReadOnlyList<FieldSpec> Fields);

/// <summary>
/// One row-builder table of a calculator. Each row is described by <see cref="Columns"/>,
/// reusing <see cref="FieldSpec"/>; <see cref="AddLabel"/> labels the action that adds
/// another row, and <see cref="Prefix"/> distinguishes the table's values.
/// </summary>
public sealed record RowSpec(
    string Prefix,
    string Title,
    string AddLabel,
    string Blurb,
    IReadOnlyList<FieldSpec> Columns);

/// <summary>
/// A calculator's input step: one or more <see cref="FieldGroup"/>s of typed fields plus
/// zero or more <see cref="RowSpec"/> row-builder tables.
/// </summary>
public sealed record CalculatorForm(
    IReadOnlyList<FieldGroup> Groups,
    IReadOnlyList<RowSpec> Rows)
{
    /// <summary>A form of field groups only, with no row tables.</summary>
    public CalculatorForm(IReadOnlyList<FieldGroup> groups) : this(groups, Array.Empty<RowSpec>()) { }

    /// <summary>Shared form with no field groups and no rows.</summary>
    public static readonly CalculatorForm Empty = new(Array.Empty<FieldGroup>(), Array.Empty<RowSpec>());

    /// <summary>
    /// Flattens the groups in order, without the columns of row tables. It is lazy, so each
    /// enumeration walks Groups again.
    /// </summary>
    public IEnumerable<FieldSpec> AllFields => Groups.SelectMany(g => g.Fields);

    /// <summary>
    /// False for an empty Rows list, including on Empty, so the form then has only field groups.
    /// </summary>
    public bool HasRows => Rows.Count > 0;
}
