namespace ImageSystem.Services.Transformations;

/// <summary>
/// Converts known provider refusal details into actionable diagnostics.
/// </summary>
public static class ImageTransformationFailure
{
    /// <summary>
    /// Gets the diagnostic appropriate for an image transformation failure.
    /// </summary>
    /// <param name="exception">The failure reported by the source load or AI provider.</param>
    /// <returns>A safety-policy explanation or the original provider message.</returns>
    public static string GetSummary(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Any message containing "safety", in any casing, is replaced; every other provider
        // message is returned unchanged for the user.
        return exception.Message.Contains("safety", StringComparison.OrdinalIgnoreCase)
            ? "The image provider declined this request under its safety policy. Review the prompt and clothing options; ImageSystem does not override provider safeguards."
            : exception.Message;
    }
}
