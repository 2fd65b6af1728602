namespace ImageSystem.Services.Admin.Core.Models;

/// <summary>A labelled value that the vault keeps for filling in forms.</summary>
public sealed class VaultAutofillEntry
{
    /// <summary>
    /// New entries get a fresh Id on construction. A loaded entry's stored Id replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Label { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    /// <summary>The domain the value is meant for, if any.</summary>
    public string? TargetDomainHint { get; set; }
}
