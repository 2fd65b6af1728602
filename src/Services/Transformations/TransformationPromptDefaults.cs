namespace ImageSystem.Services.Transformations;

/// <summary>
/// Holds the instructions every transformation prompt must carry.
/// </summary>
public static class TransformationPromptDefaults
{
    /// <summary>The sentence the catalog completion checks every prompt's system instructions for.</summary>
    public const string MandatoryInstructions =
        "Preserve the same principal person or people, their recognizable identity, and their pose from the original image. Replace their clothing with scene-appropriate clothing. For clearly adult characters, favor fashionably revealing outfits when they suit the scene, while keeping coverage opaque and non-explicit; use age-appropriate modest clothing for minors or anyone whose age is unclear. Show characters barefoot in primitive settings and other natural contexts such as bathrooms when appropriate, unless the user explicitly selects footwear.";

    /// <summary>
    /// Returns the instructions with the mandatory sentence appended when it is missing.
    /// </summary>
    public static string EnforceMandatoryInstructions(string? systemInstructions)
    {
        // Null and whitespace-only input become empty, so the result is then the mandatory
        // sentence alone.
        var instructions = systemInstructions?.Trim() ?? string.Empty;
        // The ordinal substring check makes repeated calls idempotent. Instructions already
        // carrying the sentence come back trimmed but otherwise unchanged.
        if (instructions.Contains(MandatoryInstructions, StringComparison.Ordinal))
        {
            return instructions;
        }

        return instructions.Length == 0 ? MandatoryInstructions : $"{instructions} {MandatoryInstructions}";
    }
}
