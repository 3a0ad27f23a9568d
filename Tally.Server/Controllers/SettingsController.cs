using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Tally.Server.Settings;
using Tally.Server.Users;

namespace Tally.Server.Controllers;

/// <summary>Reads and writes the stored preferences.</summary>
[ApiController]
[Authorize(Policy = Policies.Administrator)]
[Route("api/settings")]
public class SettingsController(SettingsService _settings, CurrentUser _currentUser) : ControllerBase
{
    /// <summary>Reads every setting with its default, its override (when set) and what that override carries.</summary>
    [HttpGet]
    public ActionResult<IEnumerable<SettingDto>> Get() => Ok(_settings.Describe().Select(SettingDto.From));

    /// <summary>Stores the supplied values and returns the settings.</summary>
    [HttpPut]
    [ProducesResponseType<IEnumerable<SettingDto>>(StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<ActionResult<IEnumerable<SettingDto>>> Put([FromBody] Dictionary<string, System.Text.Json.JsonElement> values, CancellationToken cancellationToken)
    {
        // The acting user's subject is passed so the service can record who wrote each override.
        // Errors from the service are what produce the declared 400.
        await _settings.SetAsync(values, _currentUser.Subject, cancellationToken);
        // Rereads every setting after the write, so the response shows the stored state, including
        // values the service may have changed.
        return Get();
    }

    /// <summary>Removes the override and restores the default.</summary>
    [HttpDelete("{key}")]
    [ProducesResponseType(StatusCodes.Status204NoContent)]
    [ProducesResponseType(StatusCodes.Status400BadRequest)]
    public async Task<IActionResult> Delete(string key, CancellationToken cancellationToken)
    {
        // The acting user's subject is recorded with the reset, as it is with writes.
        await _settings.ResetAsync(key, _currentUser.Subject, cancellationToken);
        // Returns 204 with no body; the client must reload to see the restored default.
        return NoContent();
    }
}

/// <summary>One setting's default, its override (when set) and what that override carries.</summary>
public class SettingDto
{
    /// <summary>The setting's key.</summary>
    public string Key { get; set; } = null!;

    /// <summary>How the value is shaped.</summary>
    public string Type { get; set; } = null!;

    /// <summary>True when the value is never returned.</summary>
    public bool IsSecret { get; set; }

    /// <summary>True when the setting is required.</summary>
    public bool IsRequired { get; set; }

    /// <summary>The effective value; omitted for a secret.</summary>
    public System.Text.Json.JsonElement? Value { get; set; }

    /// <summary>The default value; omitted for a secret.</summary>
    public System.Text.Json.JsonElement? DefaultValue { get; set; }

    /// <summary>Where the effective value comes from: <c>default</c> or <c>override</c>.</summary>
    public string Source { get; set; } = null!;

    /// <summary>True when a value has been set.</summary>
    public bool IsSet { get; set; }

    /// <summary>When the override was last written. Null when none is stored.</summary>
    public DateTime? UpdatedAt { get; set; }

    /// <summary>The user who wrote the override.</summary>
    public string? UpdatedBy { get; set; }

    /// <summary>
    /// A secret never carries its value or default, so the response cannot expose it. Its key,
    /// type, source and update details are still returned.
    /// </summary>
    public static SettingDto From(SettingState state) => new()
    {
        Key = state.Definition.Key,
        Type = state.Definition.Type.ToString(),
        IsSecret = state.Definition.IsSecret,
        IsRequired = state.Definition.IsRequired,
        Value = state.Definition.IsSecret ? null : ToJson(state.Value, state.Definition),
        DefaultValue = state.Definition.IsSecret ? null : ToJson(state.DefaultValue, state.Definition),
        Source = state.IsOverridden ? "override" : "default",
        IsSet = state.IsSet,
        UpdatedAt = state.UpdatedAt,
        UpdatedBy = state.UpdatedBy,
    };

    /// <summary>
    /// Serializing against the definition's CLR type, not the runtime type of the object, keeps the
    /// JSON shape the same for every value of a setting. A null value gives a null element, which
    /// is then omitted.
    /// </summary>
    private static System.Text.Json.JsonElement? ToJson(object? value, SettingDefinition definition) =>
        value is null ? null : System.Text.Json.JsonSerializer.SerializeToElement(value, definition.ClrType);
}
