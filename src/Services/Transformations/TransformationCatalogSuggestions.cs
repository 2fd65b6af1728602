namespace ImageSystem.Services.Transformations;

/// <summary>An AI-suggested prompt for a child category.</summary>
public sealed record CatalogPromptSuggestion(
    string Name,
    string Description,
    string SystemInstructions,
    string EditablePrompt);

/// <summary>An AI-suggested child category, naming its default image style.</summary>
public sealed record CatalogChildSuggestion(
    string Name,
    string Description,
    string? DefaultStyle,
    CatalogPromptSuggestion[]? Prompts);

/// <summary>An AI-suggested main category with its children.</summary>
public sealed record CatalogCategorySuggestion(
    string Name,
    string Description,
    CatalogChildSuggestion[]? Children);

/// <summary>An AI-drafted image style, clothing style or clothing quality.</summary>
public sealed record TransformationCatalogItemSuggestion(
    string Name,
    string Description,
    string Definition,
    int SortOrder,
    bool IsDefault);
