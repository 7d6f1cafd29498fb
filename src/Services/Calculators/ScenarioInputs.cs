using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CynoVo.Services.Calculators;

/// <summary>
/// Typed form of a calculator's encoded parameter text.
///
/// * **Read** — the parameters arrive as a <c>key=value</c> newline blob. It is decoded once into this
///   bag, so a field is written <c>inputs.Money("purchase_price")</c> and not <c>decimal.Parse(...)</c>.
/// * **Write** — the typed setters and <c>With</c> build a bag by hand.
///
/// Keys are compared case-insensitively. Repeated groups, such as leases and loans, are stored as
/// indexed keys (<c>leases.0.term_years</c>) and exposed through <see cref="Rows"/>.
///
/// A bag stores text and reads it back with defaults. It never complains about a missing or malformed value.
/// </summary>
public sealed class ScenarioInputs
{
    private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public ScenarioInputs()
    {
    }

    public ScenarioInputs(IEnumerable<KeyValuePair<string, string>> values)
    {
        foreach (var pair in values)
        {
            // Keys that differ only in case collapse to one entry, and the later value wins.
            _values[pair.Key] = pair.Value;
        }
    }

    /// <summary>Every key, current case as given
    /// (<c>stampduty.</c><c>purchase_price</c>, <c>accelerated.lmi</c>).</summary>
    public IReadOnlyDictionary<string, string> Values => _values;

    public int Count => _values.Count;

    /// <summary>
    /// A key holding only whitespace counts as absent here, as it does for Text.
    /// </summary>
    public bool Has(string key) => _values.ContainsKey(key) && !string.IsNullOrWhiteSpace(_values[key]);

    // ----- writing ---------------------------------------------------------------------------------

    public ScenarioInputs Set(string key, decimal value)
    {
        _values[key] = value.ToString(CultureInfo.InvariantCulture);
        return this;
    }

    public ScenarioInputs Set(string key, int value)
    {
        _values[key] = value.ToString(CultureInfo.InvariantCulture);
        return this;
    }

    public ScenarioInputs Set(string key, bool value)
    {
        _values[key] = value ? "true" : "false";
        return this;
    }

    public ScenarioInputs Set(string key, DateTime value)
    {
        _values[key] = value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return this;
    }

    public ScenarioInputs Set(string key, string value)
    {
        _values[key] = value ?? "";
        return this;
    }

    public ScenarioInputs Set<TEnum>(string key, TEnum value) where TEnum : struct, Enum
    {
        // The enum name is stored. Enum reads it back ignoring case, and TryParse also accepts a
        // numeric string.
        _values[key] = value.ToString();
        return this;
    }

    public ScenarioInputs Remove(string key)
    {
        _values.Remove(key);
        return this;
    }

    // ----- reading (with a default, since a bag may be sparse) -------------------------------------

    public decimal Money(string key, decimal fallback = 0m) =>
        _values.TryGetValue(key, out var raw) && decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Percent is stored and read like Money, with no scaling, so 5 stays 5, not 0.05.
    /// </summary>
    public decimal Percent(string key, decimal fallback = 0m) => Money(key, fallback);

    public int Int(string key, int fallback = 0) =>
        _values.TryGetValue(key, out var raw) && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;

    public bool Bool(string key, bool fallback = false) =>
        _values.TryGetValue(key, out var raw) && bool.TryParse(raw, out var parsed) ? parsed : fallback;

    public DateTime? Date(string key)
    {
        // Any time part is dropped. Set writes dates as yyyy-MM-dd, so a written date reads back
        // unchanged.
        return _values.TryGetValue(key, out var raw) &&
            DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed.Date
            : (DateTime?)null;
    }

    public string Text(string key, string fallback = "") =>
        _values.TryGetValue(key, out var raw) && !string.IsNullOrWhiteSpace(raw) ? raw : fallback;

    public TEnum Enum<TEnum>(string key, TEnum fallback) where TEnum : struct, Enum =>
        _values.TryGetValue(key, out var raw) && System.Enum.TryParse<TEnum>(raw, true, out var parsed) ? parsed : fallback;

    /// <summary>
    /// Adds one row to a repeated group (a stem with an index after it): the setters supplied by
    /// <paramref name="fill"/> write bare names, and each one lands on the next index --
    /// <c>portfolio.charges.0.name</c>, <c>portfolio.charges.0.amount</c>, then ....1. <c>Set</c>,
    /// <c>With</c> and <c>Remove</c> take the indexed key itself; this saves counting the rows already there.
    /// </summary>
    public ScenarioInputs AddRow(string prefix, Action<ScenarioInputs> fill)
    {
        // fill writes into a fresh bag, so its keys stay bare until they are prefixed below.
        var row = new ScenarioInputs();
        fill(row);
        // The new index is the number of rows already there, counted from 0 up to the first gap.
        // With rows 0 and 1 present, the new row lands on 2.
        int index = RowCount(prefix);
        foreach (var pair in row.Values)
        {
            _values[$"{prefix}.{index}.{pair.Key}"] = pair.Value;
        }

        return this;
    }

    /// <summary>Every row of a repeated group, in order, bare names (<c>leases.0.term_years</c> to
    /// <c>term_years</c>). The first gap ends it.</summary>
    public IReadOnlyList<ScenarioInputs> Rows(string prefix)
    {
        var rows = new List<ScenarioInputs>();
        // Indexes are read from 0 upward and stop at the first one with no keys, and never go past
        // 500. Rows after a gap are not returned.
        for (int index = 0; index < 500; index++)
        {
            string head = $"{prefix}.{index}.";
            // The head ends in a dot so that index 1 matches leases.1.x but not leases.10.x.
            var keys = _values.Where(p => p.Key.StartsWith(head, StringComparison.OrdinalIgnoreCase)).ToList();
            if (keys.Count == 0)
            {
                break;
            }

            rows.Add(new ScenarioInputs(keys.Select(p => new KeyValuePair<string, string>(p.Key[head.Length..], p.Value))));
        }

        return rows;
    }

    public int RowCount(string prefix) => Rows(prefix).Count;

    /// <summary>Drops every row of a repeated group, <c>prefix.0..n</c>, and only those: a name after
    /// the stem that is not numeric (<c>leases.header</c>) stays.</summary>
    public ScenarioInputs ClearRows(string prefix)
    {
        string head = prefix + ".";
        foreach (string key in _values.Keys.Where(k => IsRowKey(k, head)).ToList())
        {
            _values.Remove(key);
        }

        return this;
    }

    private static bool IsRowKey(string key, string head)
    {
        if (!key.StartsWith(head, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string rest = key[head.Length..];
        int dot = rest.IndexOf('.');
        // The name must be digits followed by a dot. leases.0.term matches, but leases.header and
        // leases.0 do not.
        return dot > 0 && rest[..dot].All(char.IsDigit);
    }

    /// <summary>
    /// The copy is made through the constructor, so it has its own case-insensitive dictionary, and
    /// changes to it leave this bag alone.
    /// </summary>
    public ScenarioInputs Clone() => new ScenarioInputs(_values);

    /// <summary>A copy with one more value.</summary>
    public ScenarioInputs With(string key, decimal value) => Clone().Set(key, value);

    public ScenarioInputs With(string key, bool value) => Clone().Set(key, value);

    // ----- the text format (key=value on lines) ----------------------------------------------------

    public string Serialize()
    {
        var sb = new StringBuilder();
        // Ordinal order makes the output the same whatever order the keys were added in.
        foreach (var pair in _values.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            sb.Append(pair.Key).Append('=').Append(Escape(pair.Value)).Append('\n');
        }

        return sb.ToString();
    }

    /// <summary>Decodes <paramref name="text"/>, in the format <see cref="Serialize"/> writes.</summary>
    public static ScenarioInputs Parse(string? text)
    {
        var bag = new ScenarioInputs();
        // Null, empty or whitespace text gives an empty bag.
        if (string.IsNullOrWhiteSpace(text))
        {
            return bag;
        }

        foreach (string line in text.Split('\n'))
        {
            // Trimming the carriage return lets text with CRLF line endings parse the same as text
            // with LF.
            string trimmed = line.TrimEnd('\r');
            if (trimmed.Length == 0)
            {
                continue;
            }

            // The line splits at the first '=', so a value may contain '='. A line with no '=', or
            // with an empty key, is skipped.
            int eq = trimmed.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            bag._values[trimmed[..eq]] = Unescape(trimmed[(eq + 1)..]);
        }

        return bag;
    }

    /// <summary>
    /// Backslash is escaped first. Otherwise the backslashes added for a newline would be doubled,
    /// so a\nb must become a\\nb, not a\\\\nb.
    /// </summary>
    private static string Escape(string value) => value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");

    private static string Unescape(string value)
    {
        if (!value.Contains('\\'))
        {
            return value;
        }

        var sb = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
        {
            // A lone trailing backslash is kept as it is, and an unknown escape keeps the
            // character after it.
            if (value[i] != '\\' || i == value.Length - 1)
            {
                sb.Append(value[i]);
                continue;
            }

            char next = value[++i];
            sb.Append(next switch
            {
                'n' => '\n',
                'r' => '\r',
                '\\' => '\\',
                _ => next,
            });
        }

        return sb.ToString();
    }
}

/// <summary>
/// One proposed input: the field key (<c>stampduty.</c><c>purchase_price</c>), a short label, where the
/// value came from (so the UI can show provenance), and how to write it into a
/// <see cref="ScenarioInputs"/> bag.
///
/// <c>Apply</c> is the single source of truth for the write.
///
/// <para>
/// <c>Display</c>, when set, is shown <b>verbatim</b> instead of being formatted from <c>Value</c>/<c>Format</c>.
/// It is there for the controls whose value is semantic rather than a figure.
/// </para>
/// </summary>
public sealed record PrefillSuggestion(
    string Field,
    string Label,
    string Source,
    Action<ScenarioInputs> Apply,
    decimal Value = 0m,
    FigureFormat Format = FigureFormat.Money,
    string Display = "")
{
    /// <summary>
    /// A Display holding only whitespace counts as unset, and the figure is formatted instead.
    /// </summary>
    public string Shown => string.IsNullOrWhiteSpace(Display)
        ? new CalcFigure(Label, Value, Format).Display
        : Display;
}

/// <summary>
/// The suggestions of one kind, with a note; <see cref="None"/> gives an empty set with the reason why.
/// </summary>
public sealed record Prefill(
    string Kind,
    IReadOnlyList<PrefillSuggestion> Suggestions,
    string Note)
{
    public static Prefill None(string kind, string why) => new Prefill(kind, Array.Empty<PrefillSuggestion>(), why);

    public bool HasAny => Suggestions.Count > 0;
}
