namespace Tally.Domain.Settings;

/// <summary>A stored override of a runtime setting; secrets hold their protected form.</summary>
public class Setting : Entity
{
    public string Key { get; set; } = null!;
    public string Value { get; set; } = null!;
    public bool IsSecret { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime UpdatedAt { get; set; }
}
