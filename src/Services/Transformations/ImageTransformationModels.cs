/*
 * Immutable records describe transformation prompts, styles, clothing styles and clothing
 * qualities, and two snapshot records pair a deleted category or child category with what sat
 * beneath it.
 */
namespace ImageSystem.Services.Transformations;

/// <summary>
/// A prompt refers to its child category only through the Guid in ChildCategoryId.
/// </summary>
public sealed record ImageTransformationPrompt(
    Guid Id,
    Guid ChildCategoryId,
    string Name,
    string Description,
    string SystemInstructions,
    string EditablePrompt,
    int SortOrder);

public sealed record ImageTransformationStyle(
    Guid Id,
    string Name,
    string Description,
    string Definition,
    bool IsDefault,
    int SortOrder);

public sealed record ClothingStyle(
    Guid Id,
    string Name,
    string Description,
    string Definition,
    int SortOrder);

public sealed record ClothingQuality(
    Guid Id,
    string Name,
    string Description,
    string Definition,
    int SortOrder);

public sealed record DeletedTransformationCategory(
    TransformationCategory Category,
    IReadOnlyList<TransformationChildCategory> Children,
    IReadOnlyList<ImageTransformationPrompt> Prompts);

/// <summary>
/// Unlike DeletedTransformationCategory, this snapshot has no child list, only the removed child
/// and its prompts.
/// </summary>
public sealed record DeletedTransformationChildCategory(
    TransformationChildCategory Child,
    IReadOnlyList<ImageTransformationPrompt> Prompts);
