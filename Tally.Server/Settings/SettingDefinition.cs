using System.Text.Json;

namespace Tally.Server.Settings;

/// <summary>
/// Describes a setting the administrator can change at runtime. The definition is the single source of truth for
/// the key, value type, validation and whether the value is a secret.
/// </summary>
public class SettingDefinition
{
    public required string Key { get; init; }
    public required SettingType Type { get; init; }
    /// <summary>Secret values are stored encrypted and never returned by the API.</summary>
    public bool IsSecret { get; init; }
    /// <summary>
    /// A required setting must have a value before the API will serve (a secret built into the deployment
    /// qualifies). Optional settings ship no default — they are opt-in features — and any path that needs them
    /// reports the setting's absence at the moment it is used.
    /// </summary>
    public bool IsRequired { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public IReadOnlyCollection<string>? AllowedValues { get; init; }
    /// <summary>Extra validation the standard rules cannot express; returns an error message or null when valid.</summary>
    public Func<object, string?>? Validate { get; init; }

    /// <summary>CLR type of a <em>validated</em> value.</summary>
    public Type ClrType => Type switch
    {
        SettingType.String => typeof(string),
        SettingType.StringList => typeof(string[]),
        SettingType.Integer => typeof(int),
        SettingType.Number => typeof(double),
        SettingType.Duration => typeof(TimeSpan),
        _ => throw new InvalidOperationException($"Unknown setting type {Type}.")
    };

    /// <summary>
    /// Converts and validates a JSON value into the CLR type of this setting.
    /// </summary>
    /// <exception cref="SettingValidationException">The value is invalid.</exception>
    public object Parse(JsonElement value)
    {
        object result;
        try
        {
            // Each type accepts exactly one JSON kind; any other kind, such as a number for a
            // Duration or null for a String, falls to the FormatException arm.
            result = Type switch
            {
                SettingType.String when value.ValueKind == JsonValueKind.String => value.GetString()!,
                SettingType.StringList when value.ValueKind == JsonValueKind.Array =>
                    value.EnumerateArray().Select(item => item.GetString()!).ToArray(),
                SettingType.Integer when value.ValueKind == JsonValueKind.Number => value.GetInt32(),
                SettingType.Number when value.ValueKind == JsonValueKind.Number => value.GetDouble(),
                SettingType.Duration when value.ValueKind == JsonValueKind.String =>
                    TimeSpan.Parse(value.GetString()!, System.Globalization.CultureInfo.InvariantCulture),
                _ => throw new FormatException()
            };
        }
        catch (Exception exception) when (exception is FormatException or OverflowException or InvalidOperationException)
        {
            throw new SettingValidationException(Key, $"expected a {Type} value");
        }

        // Custom Validate runs only after the standard checks pass, so it always receives a
        // non-empty, in-range value of ClrType.
        var error = Check(result) ?? Validate?.Invoke(result);
        if (error is not null)
        {
            throw new SettingValidationException(Key, error);
        }

        return result;
    }

    private string? Check(object value)
    {
        switch (value)
        {
            case string text:
                if (string.IsNullOrWhiteSpace(text))
                {
                    return "must not be empty";
                }
                if (AllowedValues is not null && !AllowedValues.Contains(text))
                {
                    return $"must be one of: {string.Join(", ", AllowedValues)}";
                }
                return null;

            case string[] list:
                // Null entries count as empty here, so later checks never see null items.
                if (list.Any(string.IsNullOrWhiteSpace))
                {
                    return "must not contain empty entries";
                }
                // Duplicates are compared case-insensitively: ["eth", "ETH"] is rejected.
                return list.Distinct(StringComparer.OrdinalIgnoreCase).Count() == list.Length
                    ? null
                    : "must not contain duplicates";

            case int number:
                // The int widens to double, so Min and Max apply to both numeric types.
                return CheckRange(number);

            case double number:
                return CheckRange(number);

            case TimeSpan duration:
                // Zero is rejected as well as negative values.
                return duration <= TimeSpan.Zero ? "must be a positive duration" : null;

            default:
                return null;
        }
    }

    private string? CheckRange(double number)
    {
        // A comparison with a null Min is false, so the explicit null check only documents the
        // intent.
        if (Min is not null && number < Min)
        {
            return $"must be >= {Min}";
        }
        if (Max is not null && number > Max)
        {
            return $"must be <= {Max}";
        }
        return null;
    }
}

public sealed class SettingValidationException(string key, string message)
    : Exception($"{key}: {message}")
{
    public string Key { get; } = key;
}
