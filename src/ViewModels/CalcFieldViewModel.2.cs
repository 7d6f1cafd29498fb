/*
 * Holds one calculator input as editable text, a toggle, a choice, a date or a slider value, and
 * moves that value between the screen and a ScenarioInputs store under the spec's key. WriteTo
 * stores the value and ReadFrom loads it back, each one picking the property that matches the
 * field kind. Text and Slider keep each other in step, and the shared _echo flag stops each from
 * bouncing the other's update back. Changes to Text, Flag, Choice and Date call the supplied
 * callback, and so do Slider changes that are not echoes.
 */
using System.Globalization;
using CynoVo.Services.Calculators;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CynoVo.ViewModels;

/// <summary>
/// One labelled input in a calculator. Knows how to put its own value into a
/// <see cref="ScenarioInputs"/> and how to load it back.
/// </summary>
public sealed partial class CalcFieldViewModel : ObservableObject
{
    private readonly Action _changed;

    /// <summary>
    /// Set true while this instance writes Text or Slider itself, so the paired change handler does
    /// not push the value straight back.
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
        // Assigning the backing field skips OnChoiceChanged, so building the field does not fire
        // the change callback.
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
    public double SliderMin => (double)Spec.SliderMin;
    public double SliderMax => (double)Spec.SliderMax;
    public double SliderStep => (double)Spec.SliderStep;

    public string Suffix => Spec.Kind == FieldKind.Percent ? "%" : "";

    public void WriteTo(ScenarioInputs inputs)
    {
        // For the text-backed kinds, blank text removes the key instead of storing zero, so an
        // empty field stays distinct from an entered 0.
        switch (Spec.Kind)
        {
            case FieldKind.Toggle:
                inputs.Set(Spec.Key, Flag);
                break;

            case FieldKind.Choice:
                if (Choice is null)
                    inputs.Remove(Spec.Key);
                else
                    inputs.Set(Spec.Key, Choice.Value);
                break;

            case FieldKind.Date:
                if (Date is { } date)
                    inputs.Set(Spec.Key, date);
                else
                    inputs.Remove(Spec.Key);
                break;

            case FieldKind.Text:
                if (string.IsNullOrWhiteSpace(Text))
                    inputs.Remove(Spec.Key);
                else
                    inputs.Set(Spec.Key, Text.Trim());
                break;

            case FieldKind.Integer:
                if (string.IsNullOrWhiteSpace(Text))
                    inputs.Remove(Spec.Key);
                else
                    inputs.Set(Spec.Key, (int)Parse(Text));
                break;

            default:
                if (string.IsNullOrWhiteSpace(Text))
                    inputs.Remove(Spec.Key);
                else
                    inputs.Set(Spec.Key, Parse(Text));
                break;
        }
    }

    public void ReadFrom(ScenarioInputs inputs)
    {
        // _echo stays set through the whole switch, so loaded text does not move the slider and a
        // slider change does not reformat the text. The slider is synced once at the end.
        _echo = true;

        switch (Spec.Kind)
        {
            case FieldKind.Toggle:
                Flag = inputs.Bool(Spec.Key);
                break;

            case FieldKind.Choice:
                var stored = inputs.Text(Spec.Key);
                // The match ignores case, and a missing or unmatched stored value falls back to
                // the first choice.
                Choice = Spec.Choices?.FirstOrDefault(c => { return c.Value.Equals(stored, StringComparison.OrdinalIgnoreCase); })
                         ?? Spec.Choices?.FirstOrDefault();
                break;

            case FieldKind.Date:
                Date = inputs.Date(Spec.Key);
                break;

            case FieldKind.Text:
                Text = inputs.Text(Spec.Key);
                break;

            default:
                // An absent key leaves the box empty rather than showing "0".
                Text = inputs.Has(Spec.Key) ? Format(inputs.Money(Spec.Key)) : "";
                break;
        }

        if (HasSlider)
            Slider = Math.Clamp((double)Parse(Text), SliderMin, SliderMax);

        _echo = false;
    }

    private string Format(decimal value)
    {
        // Money 1234.5 gives "1,234.5". Integer 2.5 gives "2", because Math.Round defaults to
        // rounding to even. Other kinds show up to four decimals, so 0.12344 gives "0.1234".
        return Spec.Kind switch
        {
            FieldKind.Money => value.ToString("#,##0.####", CultureInfo.InvariantCulture),
            FieldKind.Integer => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture),
            _ => value.ToString("0.####", CultureInfo.InvariantCulture)
        };
    }

    private static decimal Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return 0m;

        // Only digits, '-' and '.' are kept, so "1,234.5%" becomes "1234.5". Input that still
        // fails to parse, such as "1.2.3", yields 0.
        var cleaned = new string(text.Where(static c => char.IsDigit(c) || c is '-' or '.').ToArray());
        return decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0m;
    }

    partial void OnTextChanged(string value)
    {
        // Typed text moves the slider, but not when the change came from the slider itself or from
        // ReadFrom.
        if (!_echo && HasSlider)
        {
            _echo = true;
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
        if (_echo) return;

        // The value snaps to the nearest step: 7.3 with step 0.5 gives 14.6, which rounds to 15,
        // giving 7.5. A step of zero or less is treated as 1.
        var step = Spec.SliderStep > 0 ? Spec.SliderStep : 1m;
        var nudged = Math.Round((decimal)value / step, MidpointRounding.AwayFromZero) * step;

        // The guard stops OnTextChanged from clamping and re-setting the slider from the
        // reformatted text.
        _echo = true;
        Text = Format(nudged);
        _echo = false;
        _changed();
    }
}
