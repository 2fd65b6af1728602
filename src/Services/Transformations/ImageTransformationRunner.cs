/*
 * Checks that the chosen transformation still exists in the catalog and reloads its styles. It
 * then resolves the text and image engines from the AI vault and fixes a sanitized output folder.
 * Only after that does it queue two background tasks: one captures the source bytes, and one turns
 * them into a generated image saved to disk. The transform bodies share one semaphore, so on a
 * given runner instance only one provider round trip runs at a time, even when many requests are
 * queued together. The final task's result is the saved file path, which the returned task yields.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;
using ImageSystem.Document.Image;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.Services.Transformations;

/// <summary>
/// Converts a source image into an editable image prompt and then renders an
/// image from that prompt. The original image is used only as source context.
/// </summary>
public sealed class ImageTransformationRunner
{
    private readonly TransformationCatalogStore _store;
    private readonly IAiProviderRouter _aiRouter;
    private readonly AiProviderVaultService _vaultService;
    private readonly BackgroundTaskQueue _taskQueue;
    /// <summary>
    /// Initial and maximum count of one make this a mutex across every queued transform task of
    /// this instance; tasks that start together wait here in turn.
    /// </summary>
    private readonly SemaphoreSlim _executionGate = new(1, 1);

    public ImageTransformationRunner(
        TransformationCatalogStore store,
        IAiProviderRouter aiRouter,
        AiProviderVaultService vaultService,
        BackgroundTaskQueue taskQueue)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _aiRouter = aiRouter ?? throw new ArgumentNullException(nameof(aiRouter));
        _vaultService = vaultService ?? throw new ArgumentNullException(nameof(vaultService));
        _taskQueue = taskQueue ?? throw new ArgumentNullException(nameof(taskQueue));
    }

    /// <summary>
    /// All catalog, settings and path checks happen before anything is queued, so stale selections
    /// throw to the caller instead of failing inside a background task.
    /// </summary>
    public async Task<string> GenerateAsync(
        string imageName,
        string imageExtension,
        Func<CancellationToken, Task<byte[]>> loadImageBytes,
        ImageTransformationPrompt prompt,
        ImageTransformationOptions options,
        string outputFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imageName);
        ArgumentException.ThrowIfNullOrWhiteSpace(imageExtension);
        ArgumentNullException.ThrowIfNull(loadImageBytes);
        ArgumentNullException.ThrowIfNull(prompt);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputFolder);
        // The prompt carries only its child category id, so the parent is found by scanning each
        // category's children for that id; a deleted child or category throws here.
        var category = _store.GetCategories().FirstOrDefault(item =>
            _store.GetChildren(item.Id).Any(child => child.Id == prompt.ChildCategoryId))
            ?? throw new KeyNotFoundException("The selected transformation's category no longer exists.");
        // First relies on the category found above listing this child, so it does not use the
        // OrDefault form.
        var child = _store.GetChildren(category.Id).First(item => item.Id == prompt.ChildCategoryId);
        // A prompt moved to another child or deleted since it was picked is rejected, even though
        // its own object is still in hand.
        if (_store.GetPrompts(child.Id).All(item => item.Id != prompt.Id))
            throw new KeyNotFoundException("The selected transformation no longer belongs to this child category.");
        // The caller's options are replaced by the store's current entries with matching ids, so
        // edited names and definitions are used and deleted entries throw.
        var currentOptions = ResolveCurrentOptions(options);
        var vault = _vaultService.LoadDocument();
        var textSelection = ResolveSelection(
            vault,
            "TextGeneration",
            "ImageTransformationText",
            AiModelCapability.TextGeneration,
            static document => document.DefaultTextModels);
        var imageSelection = ResolveSelection(
            vault,
            "ImageGeneration",
            "ImageTransformationImage",
            AiModelCapability.ImageGeneration,
            static document => document.DefaultImageModels);
        var textProvider = ResolveProvider(textSelection.Provider.Id);
        // Only vault providers with ids "OpenAI" or "Gemini" (any case) can render images; any
        // other enabled and supported provider still fails here with NotSupportedException.
        var imageProvider = imageSelection.Provider.Id switch
        {
            var id when id.Equals("OpenAI", StringComparison.OrdinalIgnoreCase) => AiImageProvider.OpenAIImage,
            var id when id.Equals("Gemini", StringComparison.OrdinalIgnoreCase) => AiImageProvider.GoogleImage,
            _ => throw new NotSupportedException($"Image generation is not supported for {imageSelection.Provider.Name}.")
        };
        // The folder is named after the image without its extension, sanitized and capitalized;
        // for example "photo.jpg" becomes "<outputRoot>/Photo".
        var outputRoot = Path.GetFullPath(outputFolder);
        var outputDirectory = Path.GetFullPath(Path.Combine(
            outputRoot,
            CapitalizeFirstLetter(SafeFolderName(Path.GetFileNameWithoutExtension(imageName)))));
        var relativeOutputDirectory = Path.GetRelativePath(outputRoot, outputDirectory);
        // A relative path that is rooted (such as a different drive) or that climbs out with ".."
        // means the target is outside the output root, and the request is refused.
        if (Path.IsPathRooted(relativeOutputDirectory) ||
            relativeOutputDirectory == ".." ||
            relativeOutputDirectory.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The selected transformation path escapes the configured output folder.");
        }

        // This task is awaited before the transform is queued, so a load failure or cancellation
        // surfaces here and no transform task is created; ToArray gives the transform its own copy
        // of the bytes.
        var imageReferenceBytes = await _taskQueue.EnqueueAsync(
            "Capture transformation source image",
            $"Copy {Path.GetFileName(imageName)} into the queued image transformation.",
            async context => (await loadImageBytes(context.CancellationToken).ConfigureAwait(false)).ToArray(),
            "Image transformation",
            Path.GetFileName(imageName));
        return await _taskQueue.EnqueueAsync(
            "Transform image",
            $"Analyze {Path.GetFileName(imageName)} and apply {prompt.Name} in {currentOptions.ImageStyle.Name} style.",
            async context =>
            {
                // The wait sits before the try, so a cancellation while waiting throws without
                // reaching the finally and the gate is never released for a slot it did not take.
                await _executionGate.WaitAsync(context.CancellationToken).ConfigureAwait(false);
                try
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    // The source is decoded using its original extension and re-encoded as PNG, so
                    // both the text and image calls receive PNG bytes whatever the input format.
                    using var decoded = ImageDocumentForm.DecodeImage(imageReferenceBytes, imageExtension);
                    using var png = new MemoryStream();
                    decoded.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                    var sourcePng = png.ToArray();
                    // Builds a sentence per option, for example "Clothing style: X. <definition>
                    // Clothing quality: Y. <definition>", plus the damage and barefoot sentences
                    // only when those flags are set.
                    var clothingDetails = $"Clothing style: {currentOptions.ClothingStyle.Name}. {currentOptions.ClothingStyle.Definition} " +
                        $"Clothing quality: {currentOptions.ClothingQuality.Name}. {currentOptions.ClothingQuality.Definition}" +
                        (currentOptions.RippedClothes ? " Show realistic battle damage and ripped fabric while maintaining appropriate coverage." : string.Empty) +
                        (currentOptions.Barefoot ? " The character must be barefoot with no shoes or socks." : string.Empty);
                    var taskInstructions = $"{prompt.EditablePrompt.Trim()}\n\nClothing options: {clothingDetails}\n\n" +
                        $"Selected image style: {currentOptions.ImageStyle.Name}. {currentOptions.ImageStyle.Definition}\n\n" +
                        "Create an image-generation prompt from the attached source image. Preserve the same people, their recognizable identity, and their pose. Replace the source clothing with clothing described by the prompt and options.";
                    var systemInstructions = $"{TransformationPromptDefaults.EnforceMandatoryInstructions(prompt.SystemInstructions)} Apply the selected clothing style, quality, damage, footwear, and image style exactly when appropriate.";
                    // The image goes to the text model only when the chosen model has the
                    // ImageInput flag; otherwise it receives null, and the instructions below
                    // forbid claiming an analysis.
                    var textImageInput = textSelection.Model.Capabilities.HasFlag(AiModelCapability.ImageInput) ? sourcePng : null;
                    var generationInstructions = textImageInput is null
                        ? systemInstructions + " The selected text model cannot inspect images; do not claim to have analyzed the source image. Follow the written prompt and supplied clothing options."
                        : systemInstructions;
                    var generatedPrompt = await _aiRouter.GenerateTransformationTextAsync(
                        textProvider,
                        generationInstructions,
                        taskInstructions,
                        textImageInput,
                        context.CancellationToken,
                        textSelection.KeyName,
                        textSelection.Model.Id).ConfigureAwait(false);
                    // Cancellation is checked between stages, so a cancelled task does not start
                    // the image call or write a file after the previous stage returns.
                    context.CancellationToken.ThrowIfCancellationRequested();
                    // The source PNG is sent again as a reference alongside the generated prompt,
                    // with a fixed "3:2" aspect ratio and the style definition as an extra hint.
                    var imageBytes = await _aiRouter.GenerateImageBytesAsync(
                        generatedPrompt,
                        imageProvider,
                        context.CancellationToken,
                        "3:2",
                        "",
                        sourcePng,
                        currentOptions.ImageStyle.Definition,
                        apiKeyName: imageSelection.KeyName,
                        modelId: imageSelection.Model.Id).ConfigureAwait(false);
                    context.CancellationToken.ThrowIfCancellationRequested();
                    return await SaveGeneratedImageAsync(outputDirectory, prompt.Name, imageBytes, context.CancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    // Always releases after the body, including on provider errors, so one failed
                    // transformation does not block those queued after it.
                    _executionGate.Release();
                }
            },
            "Image transformation");
    }

    /// <summary>
    /// Returns a new options record built from the current store objects while keeping the caller's
    /// two flags unchanged.
    /// </summary>
    private ImageTransformationOptions ResolveCurrentOptions(ImageTransformationOptions options)
    {
        var imageStyle = _store.GetStyles().FirstOrDefault(item => item.Id == options.ImageStyle.Id)
            ?? throw new KeyNotFoundException("The selected image style no longer exists.");
        var clothingStyle = _store.GetClothingStyles().FirstOrDefault(item => item.Id == options.ClothingStyle.Id)
            ?? throw new KeyNotFoundException("The selected clothing style no longer exists.");
        var clothingQuality = _store.GetClothingQualities().FirstOrDefault(item => item.Id == options.ClothingQuality.Id)
            ?? throw new KeyNotFoundException("The selected clothing quality no longer exists.");
        return new ImageTransformationOptions(imageStyle, clothingStyle, clothingQuality, options.RippedClothes, options.Barefoot);
    }

    /// <summary>
    /// Precedence runs from the named task default to the category default for the provider, and
    /// from the task's model to the per-provider default from modelDefaults for the model. The
    /// provider must be enabled and runtime-supported, and the model must belong to it, not be
    /// obsolete and have the required capability.
    /// </summary>
    private static AiGenerationSelection ResolveSelection(
        AiProviderVaultDocument document,
        string category,
        string taskName,
        AiModelCapability capability,
        Func<AiProviderVaultDocument, Dictionary<string, string>> modelDefaults)
    {
        var taskSelection = document.TaskDefaults.GetValueOrDefault(taskName);
        var providerId = taskSelection?.ProviderId
            ?? document.DefaultProviders.GetValueOrDefault(category)
            ?? throw new InvalidOperationException($"Choose an AI engine for {category} on the corresponding page in Settings.");
        var provider = document.Providers.FirstOrDefault(item => item.Enabled && item.Id.Equals(providerId, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException($"The selected {category} engine is missing or disabled. Choose an enabled engine in Settings.");
        if (!AiModelGroups.TryResolveRuntimeProvider(provider.Id, out _))
            throw new NotSupportedException($"AI engine '{provider.Name}' is not supported by this application.");

        // When neither source names a model, preferredModelId is null; the Equals test then
        // matches nothing and the throw below fires.
        var preferredModelId = taskSelection?.ModelId ?? modelDefaults(document).GetValueOrDefault(provider.Id);
        var model = document.Models.FirstOrDefault(item =>
            !item.IsObsolete &&
            item.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) &&
            item.Id.Equals(preferredModelId, StringComparison.OrdinalIgnoreCase) &&
            item.Capabilities.HasFlag(capability))
            ?? throw new InvalidOperationException($"The saved model for {provider.Name} is no longer available or does not support this operation. Choose a current model in Settings and save the selection.");
        // When a task default exists its KeyName is used even if null, without falling back to the
        // provider's selected key.
        var keyName = taskSelection is null
            ? document.SelectedKeys.GetValueOrDefault(provider.Id)
            : taskSelection.KeyName;
        // A null key name passes through unchecked; a named key must exist for this provider,
        // compared case-insensitively.
        if (keyName is not null && !document.Keys.Any(item =>
                item.ProviderId.Equals(provider.Id, StringComparison.OrdinalIgnoreCase) &&
                item.Name.Equals(keyName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"The selected saved key for {provider.Name} no longer exists. Choose a key in Settings.");
        }
        return new AiGenerationSelection(provider, model, keyName);
    }

    /// <summary>
    /// Maps a vault provider id to the runtime provider key used by the router, throwing for ids
    /// the application cannot route.
    /// </summary>
    private static AiProviderKey ResolveProvider(string providerId) =>
        AiModelGroups.TryResolveRuntimeProvider(providerId, out var provider)
            ? provider
            : throw new NotSupportedException($"AI provider '{providerId}' is not supported by this application.");

    private sealed record AiGenerationSelection(
        AiProviderVaultProvider Provider,
        AiProviderVaultModel Model,
        string? KeyName);

    /// <summary>
    /// Decodes the returned bytes before saving, so undecodable provider output throws before any
    /// file is written, though the directory may already exist.
    /// </summary>
    private static async Task<string> SaveGeneratedImageAsync(
        string outputDirectory,
        string promptName,
        byte[] imageBytes,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outputDirectory);
        using var image = ImageDocumentForm.DecodeImage(imageBytes, ".png");
        var safeName = SafeFileName(promptName);
        string destination;
        // Names take the form "<prompt> <local time to ten-millionths of a second>-<32 hex
        // digits>.png", and the loop retries until the path is unused.
        do
        {
            // Use sub-millisecond capture time and a generated suffix because
            // one task may run while the clock also advances to the next second.
            destination = Path.Combine(
                outputDirectory,
                $"{safeName} {DateTime.Now:yyyy-MM-dd HH-mm-ss-fffffff}-{Guid.NewGuid():N}.png");
        } while (File.Exists(destination));

        await ImageDocumentForm.SaveDecodedImageFromBytesAsync(destination, ".png", image).ConfigureAwait(false);
        return destination;
    }

    private static string SafeFolderName(string value)
    {
        var safe = SafeFileName(value);
        // A name of "." or ".." would refer to the current or parent folder, so it is replaced
        // with "_".
        return safe is "." or ".." ? "_" : safe;
    }

    /// <summary>
    /// Upper-cases only the first character with the invariant culture, so "photo" becomes "Photo"
    /// and the rest is unchanged.
    /// </summary>
    private static string CapitalizeFirstLetter(string value) =>
        string.IsNullOrEmpty(value)
            ? "Image"
            : char.ToUpperInvariant(value[0]) + value[1..];

    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Trims the value and swaps every character the platform forbids in file names for '_', so
        // "a/b" becomes "a_b".
        var safe = new string(value.Trim().Select(character => invalid.Contains(character) ? '_' : character).ToArray());
        // An empty or whitespace-only result falls back to "Transformation".
        return string.IsNullOrWhiteSpace(safe) ? "Transformation" : safe;
    }
}
