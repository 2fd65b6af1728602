/*
 * Routes AI work to providers: post and image-prompt generation, page concepts, writing styles,
 * tones and image styles, RSS article suggestions, image bytes, and free-form or typed
 * transformation calls. The higher-level text methods take an AiTextProvider choice and usually an
 * optional AiTaskContext. The image and transformation methods instead take an explicit provider
 * along with an optional key name, model id and useSelectedKey switch.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.AIProvider.Services;

public interface IAiProviderRouter
{
    Task<GeneratedPostContent> GeneratePostAndImagePromptAsync(string topic, string tone, AiTextProvider textProvider, CancellationToken cancellationToken = default);
    /// <summary>
    /// Options-based overload; unlike the topic-and-tone form, it accepts a task context.
    /// </summary>
    Task<GeneratedPostContent> GeneratePostAndImagePromptAsync(PostGenerationOptions options, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a source image as PNG bytes alongside the options.
    /// </summary>
    Task<GeneratedPostContent> GenerateImagePostContentAsync(PostGenerationOptions options, byte[] originImagePng, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> SuggestPageTopicsAsync(string pageName, string pageId, string pageConcept, IReadOnlyList<string> existingTopics, IReadOnlyList<string> existingPosts, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    Task<string> RewritePageConceptAsync(string pageName, string existingConcept, IReadOnlyList<string> existingPosts, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    Task<string> DefineWritingStyleAsync(string styleName, string existingDefinition, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    Task<string> DefinePostToneAsync(string toneName, string existingDefinition, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// basicImageConcept comes after the token, so callers must pass it by name or supply a token
    /// first.
    /// </summary>
    Task<string> GenerateImagePromptFromCaptionAsync(string caption, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default, string basicImageConcept = "");
    Task<RssArticlePostSuggestions> SuggestRssArticlePostAsync(AiArticle article, string articleContext, byte[] articleReferenceImage, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    Task<string> SuggestRssArticleInstructionsAsync(AiArticle article, bool forImage, string currentInstructions, string articleContext, byte[] articleReferenceImage, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The aspect ratio defaults to "3:2". A reference image can be flagged as a style reference
    /// rather than as content. The key, model and selected-key options follow the token and are
    /// best passed by name.
    /// </summary>
    Task<byte[]> GenerateImageBytesAsync(string imagePrompt, AiImageProvider imageProvider, CancellationToken cancellationToken = default, string aspectRatio = "3:2", string basicImageConcept = "", byte[] referenceImageBytes = null, string imageStyle = "", bool referenceImageIsStyleReference = false, string apiKeyName = null, string modelId = null, bool useSelectedKey = false);
    /// <summary>
    /// Returns free text and accepts optional reference image bytes. The token precedes the key and
    /// model options, so positional callers must supply it first.
    /// </summary>
    Task<string> GenerateTransformationTextAsync(AiProviderKey provider, string systemInstructions, string prompt, byte[] referenceImageBytes = null, CancellationToken cancellationToken = default, string apiKeyName = null, string modelId = null, bool useSelectedKey = false);
    /// <summary>
    /// Typed counterpart of GenerateTransformationTextAsync that yields TResponse and takes no
    /// reference image.
    /// </summary>
    Task<TResponse> GenerateStructuredTransformationResponseAsync<TResponse>(AiProviderKey provider, string systemInstructions, string prompt, CancellationToken cancellationToken = default, string apiKeyName = null, string modelId = null, bool useSelectedKey = false);
    Task<string> DefineImageStyleAsync(string styleName, string existingDefinition, AiTextProvider textProvider, AiTaskContext taskContext = null, CancellationToken cancellationToken = default);
}
