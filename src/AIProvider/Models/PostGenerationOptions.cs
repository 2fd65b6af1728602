/*
 * Immutable record bundling the inputs for generating a post; the first seven values must be
 * given, while the rest default to empty strings, false or null.
 */
namespace ImageSystem.AIProvider.Models;

public sealed record PostGenerationOptions(
    string PageName,
    string Topic,
    string Tone,
    string Length,
    string WritingStyle,
    string AdditionalInstructions,
    AiTextProvider TextProvider,
    string EditableCaption = "",
    string PageConcept = "",
    string BasicImageConcept = "",
    bool StoryWritingMode = false,
    string ArticleContext = "",
    byte[]? ArticleReferenceImage = null,
    AiArticle? SourceArticle = null);
