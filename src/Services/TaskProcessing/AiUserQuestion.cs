/*
 * Describes a question shown to the user as labelled fields, and the user's answer as values or a
 * choice to let the AI decide.
 */
namespace ImageSystem.Services.TaskProcessing;

public sealed class AiQuestionField
{
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Kind is "text" unless set.
    /// </summary>
    public string Kind { get; init; } = "text";
    public string Group { get; init; } = string.Empty;
    public string[] Options { get; init; } = [];
}

public sealed class AiUserQuestion
{
    public string Question { get; init; } = string.Empty;
    public IReadOnlyList<AiQuestionField> Fields { get; init; } = [];
}

public sealed class AiUserAnswer
{
    public bool LetAiDecide { get; init; }
    /// <summary>
    /// Keys compare case-insensitively, so "Tone" and "tone" address the same entry.
    /// </summary>
    public Dictionary<string, string> Values { get; init; } =
        new(StringComparer.OrdinalIgnoreCase);
}
