using ImageSystem.Services.Transformations;

namespace ImageSystem.Document.Transformations;

/// <summary>
/// Identifies the source image and generation settings used to open an image-transformation document.
/// </summary>
/// <param name="ImageName">The original image name.</param>
/// <param name="ImageExtension">The original image extension.</param>
/// <param name="LoadImageBytes">
/// Loads the source image. This caller-supplied operation preserves the application's
/// database, object-store, and desktop UI boundaries.
/// </param>
/// <param name="Prompt">
/// The catalog transformation prompt. Existing callers may omit this until the opener supplies one.
/// </param>
/// <param name="Options">Optional AI model and generation settings.</param>
public sealed record ImageTransformationDocumentRequest(
    string ImageName,
    string ImageExtension,
    Func<CancellationToken, Task<byte[]>> LoadImageBytes,
    ImageTransformationPrompt? Prompt = null,
    ImageTransformationOptions? Options = null);
