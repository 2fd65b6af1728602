/*
 * Builds text blocks that stamp the current local date, time, UTC offset and time-zone id. One
 * block is merged into system instructions, and another is appended to an image prompt. Each call
 * reads the clock again, so the output differs from call to call.
 */
using System.Globalization;

namespace ImageSystem.AIProvider.Services;

/// <summary>
/// Adds chat-time awareness without changing the user's prompt or implying that a model
/// can browse the web unless the selected settings or provider expose that capability.
/// </summary>
public static class CurrentAiContext
{
    /// <summary>
    /// Whitespace-only instructions yield the time block alone; otherwise the trimmed instructions
    /// come first, then a blank line, then the block. The invariant culture keeps the digits and
    /// separators fixed regardless of the user's culture.
    /// </summary>
    public static string AddFreshnessInstructions(string systemInstructions)
    {
        ArgumentNullException.ThrowIfNull(systemInstructions);
        var current =
            $"Current date and time: {DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)} " +
            $"(local time zone: {TimeZoneInfo.Local.Id}). Treat this as the current date and time. " +
            "For current or time-sensitive facts, use the most recent information available to you, including live data sources or tools when available. " +
            "State when current information cannot be verified; do not imply that you checked a live source if you did not.";

        return string.IsNullOrWhiteSpace(systemInstructions)
            ? current
            : $"{systemInstructions.Trim()}\n\n{current}";
    }

    /// <summary>
    /// Unlike the method above, the prompt is always kept, even when it is empty: it is trimmed and
    /// followed by a blank line and the time block.
    /// </summary>
    public static string AddImageFreshnessContext(string imagePrompt)
    {
        ArgumentNullException.ThrowIfNull(imagePrompt);
        var current =
            $"Current date and time: {DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)} " +
            $"(local time zone: {TimeZoneInfo.Local.Id}). Use the most recent available information for any time-sensitive elements in this image request; " +
            "do not invent current facts when no live source is available. This is context only: do not render the date/time or add text unless requested.";
        return $"{imagePrompt.Trim()}\n\n{current}";
    }
}
