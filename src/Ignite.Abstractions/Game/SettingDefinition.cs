using System.Globalization;

namespace Ignite.Game;

/// <summary>
///     One setting of a game's server, as the settings editor shows and checks it.
/// </summary>
public sealed record SettingDefinition
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public SettingKind Kind { get; init; } = SettingKind.Text;
    public string? Description { get; init; }
    public string? Default { get; init; }
    public string? Group { get; init; }
    public bool Advanced { get; init; }
    public bool RequiresRestart { get; init; }

    /// <summary>
    ///     Whether a <see cref="SettingKind.Choice" /> may hold a value that is not one of its choices.
    /// </summary>
    public bool AllowCustomValue { get; init; }

    /// <summary>
    ///     Where the choices come from when the server supplies them (e.g. "worlds").
    /// </summary>
    public string? DynamicChoiceSource { get; init; }

    public double? Minimum { get; init; }
    public double? Maximum { get; init; }
    public IReadOnlyList<SettingChoice> Choices { get; init; } = [];

    /// <summary>
    ///     What is wrong with <paramref name="value" /> for this setting, or <c>null</c> when it may be used.
    ///     An empty value leaves the setting at its default.
    /// </summary>
    public string? Validate( string value )
    {
        // Whitespace-only values count as empty too, so they pass.
        if ( string.IsNullOrWhiteSpace( value ) )
            return null;

        switch ( this.Kind )
        {
            case SettingKind.Boolean:
                // bool.TryParse ignores case and surrounding whitespace, so " TRUE " passes.
                return bool.TryParse( value, out _ ) ? null : $"{this.Label} must be true or false.";

            case SettingKind.Integer:
                // Parsed with the invariant culture, so "1,000" and "1.5" fail, and so does
                // anything outside long's range.
                if ( !long.TryParse( value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole ) )
                    return $"{this.Label} must be a whole number.";
                return this.OutOfRange( whole );

            case SettingKind.Number:
                // NumberStyles.Float takes "1.5" and "1e3", but not "1,5" or thousands separators.
                if ( !double.TryParse( value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number ) )
                    return $"{this.Label} must be a number.";
                return this.OutOfRange( number );

            case SettingKind.Choice:
                // Only fixed choices are checked, and case is ignored. A dynamic source or
                // AllowCustomValue skips the check.
                return this.AllowCustomValue || this.DynamicChoiceSource is not null
                    || this.Choices.Any( c => string.Equals( c.Value, value, StringComparison.OrdinalIgnoreCase ) )
                        ? null
                        : $"{this.Label} must be one of {string.Join( ", ", this.Choices.Select( c => c.Value ) )}.";

            // Text and the other kinds accept any value.
            default:
                return null;
        }
    }

    /// <summary>
    /// A comparison with a null bound is false, so a missing bound never fails. With Minimum 1 and
    /// no Maximum, 0 fails, 500 passes, and the message reads "between 1 and any".
    /// </summary>
    private string? OutOfRange( double value ) =>
        value < this.Minimum || value > this.Maximum
            ? $"{this.Label} must be between {this.Minimum?.ToString( CultureInfo.InvariantCulture ) ?? "any"} " +
              $"and {this.Maximum?.ToString( CultureInfo.InvariantCulture ) ?? "any"}."
            : null;
}

/// <summary>
///     One option of a <see cref="SettingKind.Choice" /> setting.
/// </summary>
public sealed record SettingChoice( string Value, string Label, string? Description = null );
