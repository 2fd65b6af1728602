/*
 * Immutable records for stored categories and child categories, which link to a parent through
 * CategoryId, and for a generated category tree that nests child categories and their prompts.
 */
using System;
using System.Collections.Generic;

namespace ImageSystem.Services.Transformations;

public sealed record TransformationCategory(Guid Id, string Name, string Description, int SortOrder);

public sealed record TransformationChildCategory(
    Guid Id,
    Guid CategoryId,
    string Name,
    string Description,
    int SortOrder,
    Guid? DefaultStyleId);

public sealed record GeneratedTransformationCategory(
    string Name,
    string Description,
    IReadOnlyList<GeneratedTransformationChildCategory> Children);

/// <summary>
/// Unlike TransformationChildCategory, DefaultStyleId here is non-nullable and the record carries
/// no Id or SortOrder.
/// </summary>
public sealed record GeneratedTransformationChildCategory(
    string Name,
    string Description,
    Guid DefaultStyleId,
    IReadOnlyList<GeneratedTransformationPrompt> Prompts);

public sealed record GeneratedTransformationPrompt(
    string Name,
    string Description,
    string SystemInstructions,
    string EditablePrompt);
