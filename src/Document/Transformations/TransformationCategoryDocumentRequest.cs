/*
 * Wraps one TransformationCategory in an immutable request whose equality compares by value.
 */
using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

public sealed record TransformationCategoryDocumentRequest(TransformationCategory Category);
