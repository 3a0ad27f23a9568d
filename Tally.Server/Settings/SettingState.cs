using System.Text.Json;
using Tally.Domain.Settings;

namespace Tally.Server.Settings;

/// <summary>
/// The effective state of a single setting, as exposed to administrators.
/// </summary>
public record SettingState(
    SettingDefinition Definition,

    /// <summary>
    /// The effective value: the stored override, or the bootstrap default when there is
    /// no override. Typed per <see cref="SettingDefinition.ClrType"/>.
    /// </summary>
    object? Value,

    /// <summary>
    /// The value this deployment started with - configuration, environment or built-in
    /// fallback - ignoring any stored override; <see langword="null"/> for secrets.
    /// </summary>
    object? DefaultValue,

    bool IsOverridden,

    /// <summary>
    /// Whether the setting ended up with a value at all; secrets left empty resolve to
    /// <see langword="false"/>.
    /// </summary>
    bool IsSet,

    DateTime? UpdatedAt,
    string? UpdatedBy);
