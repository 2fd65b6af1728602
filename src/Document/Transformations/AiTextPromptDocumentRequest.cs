/*
 * Prompt, instructions, optional reference image and result callback for the AI prompt form.
 */
namespace ImageSystem.Document.Transformations;

public sealed record AiTextPromptDocumentRequest(
    string Prompt,
    string SystemInstructions,
    byte[]? ReferenceImageBytes,
    Action<string> ApplyResult);
