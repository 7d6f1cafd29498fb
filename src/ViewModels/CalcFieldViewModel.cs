using System.Globalization;
using CynoVo.Services.Calculators;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CynoVo.ViewModels;

/// <summary>
/// One labelled input — money field, slider, tick box, dropdown or date — that a
/// calculator asks for. The view binds to the fields the calculator declares
/// rather than to a hand-written screen per calculator, so adding one is a
/// registry entry in <see cref="Spec"/>.
/// </summary>
/// <remarks>
/// <para>
/// An empty <see cref="Text"/> removes the key from the inputs, so the calculator's
/// own default shows through.
/// </para>
/// <para>
/// Input stays a <see cref="string"/> on purpose: the same text box serves money,
/// integer counts, percentages and a free-text name alike.
/// </para>
/// </remarks>
public sealed partial class CalcFieldViewModel : ObservableObject
{
    private readonly Action _changed;
    /// <summary>
    /// Set while Text and Slider write to each other, and for the whole of ReadFrom, so a
    /// write-back does not bounce back. It only holds off the slider sync; _changed still fires for
    /// text, toggle, choice and date changes.
    /// </summary>
    private bool _echo;

    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private bool _flag;

    [ObservableProperty]
    private FieldChoice? _choice;

    [ObservableProperty]
    private DateTime? _date;

    [ObservableProperty]
    private double _slider;

    public CalcFieldViewModel(FieldSpec spec, Action changed)
    {
        Spec = spec;
        _changed = changed;
        // Assigning the field rather than the property keeps OnChoiceChanged and the change
        // callback from firing during construction. It is null when the spec has no choices.
        _choice = spec.Choices?.FirstOrDefault();
    }

    public FieldSpec Spec { get; }

    public string Label => Spec.Label;
    public string Hint => Spec.Hint;
    public bool HasHint => !string.IsNullOrWhiteSpace(Spec.Hint);

    public bool HasSlider => Spec.HasSlider;
    public bool IsTyped => Spec.IsTyped;
    public bool IsToggle => Spec.IsToggle;
    public bool IsChoice => Spec.IsChoice;
    public bool IsDate => Spec.IsDate;

    public double SliderMin => (double)Spec.Minimum;
    public double SliderMax => (double)Spec.Maximum;
    public double SliderStep => (double)Spec.Step;

    /// <summary>The trailing glyph a percentage carries so “2.7" reads as what it is.</summary>
    public string Suffix => Spec.Kind == FieldKind.Percent ? "%" : "";

    partial void OnTextChanged(string value)
    {
        // The slider reading back the typed figure is what keeps the two in
        // step; the echo guard stops that moving the text box the user is typing
        // over. The slider position is clamped to its range.
        if (!_echo && HasSlider)
        {
            _echo = true;
            // Empty or unreadable text parses as 0, so clearing the box sends the thumb to its
            // minimum whenever that minimum is above zero.
            Slider = Math.Clamp((double)Parse(value), SliderMin, SliderMax);
            _echo = false;
        }

        _changed();
    }

    partial void OnFlagChanged(bool value) => _changed();
    partial void OnChoiceChanged(FieldChoice? value) => _changed();
    partial void OnDateChanged(DateTime? value) => _changed();

    partial void OnSliderChanged(double value)
    {
        if (_echo)
        {
            return;
        }

        // The thumb is dragged freehand; what it lands on is snapped to the
        // spec's increment and written to text.
        var step = Spec.Step > 0m ? Spec.Step : 1m;
        // Example: 2.73 with a step of 0.25 is 10.92 steps, which rounds to 11 and gives 2.75. A
        // zero or negative step counts as 1.
        var landed = Math.Round((decimal)value / step, MidpointRounding.AwayFromZero) * step;

        _echo = true;
        Text = Format(landed);
        _echo = false;
        
        _changed();
    }

    public void WriteTo(ScenarioInputs inputs)
    {
        switch (Spec.Kind)
        {
            case FieldKind.Toggle:
                inputs.Set(Spec.Key, Flag);
                break;
            case FieldKind.Choice:
                if (Choice is null)
                {
                    inputs.Remove(Spec.Key);
                }
                else
                {
                    inputs.Set(Spec.Key, Choice.Value);
                }
                break;
            case FieldKind.Date:
                if (Date is { } date)
                {
                    inputs.Set(Spec.Key, date);
                }
                else
                {
                    inputs.Remove(Spec.Key);
                }
                break;
            case FieldKind.Text:
                if (string.IsNullOrWhiteSpace(Text))
                {
                    inputs.Remove(Spec.Key);
                }
                else
                {
                    inputs.Set(Spec.Key, Text.Trim());
                }
                break;
            case FieldKind.Integer:
                if (string.IsNullOrWhiteSpace(Text))
                {
                    inputs.Remove(Spec.Key);
                }
                else
                {
                    // The cast truncates toward zero, so "3.7" stores 3. A figure beyond the int
                    // range throws OverflowException.
                    inputs.Set(Spec.Key, (int)Parse(Text));
                }
                break;
            default:
                if (string.IsNullOrWhiteSpace(Text))
                {
                    inputs.Remove(Spec.Key);
                }
                else
                {
                    // Money, percentages and any other kind go in as decimal. Text with no digits
                    // stores 0 rather than removing the key.
                    inputs.Set(Spec.Key, Parse(Text));
                }
                break;
        }
    }

    public void ReadFrom(ScenarioInputs inputs)
    {
        _echo = true;
        switch (Spec.Kind)
        {
            case FieldKind.Toggle:
                Flag = inputs.Bool(Spec.Key);
                break;
            case FieldKind.Choice:
                var stored = inputs.Text(Spec.Key);
                // Matching ignores case. A missing or unknown stored value falls back to the first
                // choice, never to none.
                Choice = Spec.Choices?.FirstOrDefault(c => c.Value.Equals(stored, StringComparison.OrdinalIgnoreCase))
                    ?? Spec.Choices?.FirstOrDefault();
                break;
            case FieldKind.Date:
                Date = inputs.Date(Spec.Key);
                break;
            case FieldKind.Text:
                Text = inputs.Text(Spec.Key);
                break;
            default:
                // Integer and percentage fields are also read back as Money; Format then shapes
                // the text by kind.
                Text = inputs.Has(Spec.Key)
                    ? Format(inputs.Money(Spec.Key))
                    : "";
                break;
        }

        if (HasSlider)
        {
            Slider = Math.Clamp((double)Parse(Text), SliderMin, SliderMax);
        }

        _echo = false;
    }

    /// <summary>
    /// Integer uses Math.Round's default banker's rounding, so 2.5 shows as 2. Money keeps up to
    /// four decimals, so 1234567.5 shows as "1,234,567.5".
    /// </summary>
    private string Format(decimal value) => Spec.Kind switch
    {
        // Money is comma-grouped with no currency sign.
        FieldKind.Money => value.ToString("#,##0.####", CultureInfo.InvariantCulture),
        FieldKind.Integer => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture),
        _ => value.ToString("0.####", CultureInfo.InvariantCulture)
    };

    /// <summary>Digits, the minus sign and the decimal point only, so pastes carrying a £ or a comma parse.</summary>
    private static decimal Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0m;
        }

        // Example: "£1,250.50" becomes "1250.50". A minus or point left mid-number, as in "1-2" or
        // "1.2.3", fails to parse and gives 0.
        var digits = new string(text.Where(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());

        return decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }
}
