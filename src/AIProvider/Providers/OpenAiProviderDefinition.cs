/*
 * Connects the application to OpenAI for model listing, text answers, image generation and image
 * edits, building on the OpenAI-compatible base definition. Text requests go as hand-built JSON to
 * the Responses endpoint, and image edits as multipart posts; both use one shared static
 * HttpClient. New images go through the OpenAI SDK image client, which is created per call. Each
 * call that has an ambient AiTaskContext reports progress and records the exchanged messages
 * there, and also writes Serilog debug entries. The model catalog comes from the base class, and
 * this class then replaces each model's capabilities by classifying its id.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem.AIProvider.Providers;

/// <summary>
/// The parameterless primary constructor fixes the provider key, the credential name used for key
/// lookup, the endpoint and the Responses-API flag, and passes them to the base definition.
/// </summary>
public sealed class OpenAiProviderDefinition()
    : OpenAiCompatibleProviderDefinition(
        AiProviderKey.OpenAI,
        CredentialProviderName: "OpenAI",
        Endpoint: "https://api.openai.com/v1",
        UseOpenAiResponses: true)
{
    /// <summary>
    /// Advertises provider-level features only; what each model can do is decided separately by
    /// ClassifyOpenAiModel.
    /// </summary>
    public override AiProviderCapabilities Capabilities =>
        AiProviderCapabilities.TextGeneration
        | AiProviderCapabilities.ImageGeneration
        | AiProviderCapabilities.ImageAnalysis;

    public override async Task<AiProviderCatalogEntry> GetModelsAsync(HttpClient httpClient, IAiProviderSettings credentials, CancellationToken cancellationToken = default)
    {
        // A catalog that carries an error is passed through unchanged. Otherwise each model's
        // capabilities are replaced, not merged, by the id-based classification; for example
        // "gpt-4o-mini" becomes TextGeneration plus ImageInput.
        var catalog = await base.GetModelsAsync(httpClient, credentials, cancellationToken).ConfigureAwait(false);
        if (catalog.Error is not null) return catalog;
        return catalog with { Models = [.. catalog.Models.Select(model => model with { Capabilities = ClassifyOpenAiModel(model.Id) })] };
    }
    /// <summary>
    /// Shared by GenerateResponseAsync and EditImageAsync; the client passed to GetModelsAsync is
    /// used only for the catalog call.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    public override async Task<string> GenerateResponseAsync(
        IAiProviderSettings credentials,
        string modelId,
        string systemInstructions,
        string prompt,
        bool jsonOutput = false,
        byte[]? imageBytes = null,
        CancellationToken cancellationToken = default,
        string? jsonSchema = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        // The schema instructions are appended before logging and recording, so the recorded user
        // message and the logged prompt length include them.
        systemInstructions = AiProviderRequestInstructions.BuildSystemInstructions(Key, modelId, systemInstructions);
        if (jsonSchema is not null) prompt = AiProviderRequestInstructions.AddJsonSchemaInstructions(prompt, jsonSchema);
        AiTaskContext.Current?.AddInteractionMessage("System", systemInstructions);
        // Only the image size goes into the interaction record, never the image data; 2048 bytes
        // shows as "[Image attached: 2,048 bytes]".
        AiTaskContext.Current?.AddInteractionMessage("User", imageBytes is { Length: > 0 } ? $"{prompt}{Environment.NewLine}[Image attached: {imageBytes.Length:N0} bytes]" : prompt);
        Log.Debug("AI request to {Provider}/{ModelId}. System instruction characters: {SystemInstructionLength}; prompt characters: {PromptLength}; image attached: {ImageAttached}",
            Key, modelId, systemInstructions.Length, prompt.Length, imageBytes is { Length: > 0 });

        // A missing or blank key throws before any request is built, so nothing is sent without
        // credentials.
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("Add your OpenAI API key in API Keys & Settings first.");

        // With jsonOutput set, the JSON request line is prefixed to a prompt that may already
        // carry schema instructions, so both can apply together.
        var userPrompt = jsonOutput ? $"Return the complete response as valid JSON.\r\n{prompt}" : prompt;
        // Input is a plain string for text-only calls. With an image it becomes a one-message
        // array holding a text part and an image part, and the image is always declared as PNG
        // whatever its actual format.
        object userInput = userPrompt;
        if (imageBytes is { Length: > 0 })
        {
            var dataUrl = $"data:image/png;base64,{Convert.ToBase64String(imageBytes)}";
            userInput = new object[]
            {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "input_text", text = userPrompt },
                        new { type = "input_image", image_url = dataUrl }
                    }
                }
            };
        }
        // max_output_tokens caps the answer length; a response whose status comes back other than
        // "completed" is rejected further down.
        var requestBody = new Dictionary<string, object?>
        {
            { "model", modelId },
            { "instructions", systemInstructions },
            { "input", userInput },
            { "max_output_tokens", 5000 }
        };
        // A schema takes precedence over jsonOutput. Invalid schema JSON throws JsonException
        // before any request is sent. Clone is required because schemaDocument is disposed at the
        // end of this block, before the body is serialized.
        if (jsonSchema is not null)
        {
            using var schemaDocument = JsonDocument.Parse(jsonSchema);
            requestBody["text"] = new
            {
                format = new
                {
                    type = "json_schema",
                    name = "structured_response",
                    strict = true,
                    schema = schemaDocument.RootElement.Clone()
                }
            };
        }
        else if (jsonOutput) requestBody["text"] = new { format = new { type = "json_object" } };

        // The target URL is the base class's ApiEndpoint with "/responses" appended.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiEndpoint}/responses");
        request.Content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

        AiTaskContext.Current?.ReportProgress($"Sending request to {Key}/{modelId}.");
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to respond.");
        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status is checked so the API's error message can be pulled
        // from it on failure.
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Resolves the message like ReadApiError, but an unparsable body gets its own
            // OpenAI-specific wording. Either way an HttpRequestException carrying the numeric
            // status is thrown.
            var errorMessage = "No error details were returned.";
            try
            {
                using var errorDocument = JsonDocument.Parse(responseBody);
                if (errorDocument.RootElement.TryGetProperty("error", out var error)
                    && error.TryGetProperty("message", out var message)
                    && message.ValueKind == JsonValueKind.String)
                    errorMessage = message.GetString()!;
            }
            catch (JsonException) { errorMessage = "OpenAI returned an unreadable error response."; }
            throw new HttpRequestException($"OpenAI Responses API returned {(int)response.StatusCode}: {errorMessage}");
        }

        // A success body that is not valid JSON throws JsonException from here.
        using var document = JsonDocument.Parse(responseBody);
        var root = document.RootElement;
        // A missing or non-string status is not treated as failure; only a string other than
        // "completed" throws.
        if (root.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String && status.GetString() != "completed")
            throw new InvalidOperationException($"OpenAI response did not complete successfully (status: {status.GetString()}).");

        // Text from every output_text part of every output item is concatenated in order. Items
        // without a content array are skipped.
        var output = new StringBuilder();
        if (root.TryGetProperty("output", out var outputItems) && outputItems.ValueKind == JsonValueKind.Array)
            foreach (var item in outputItems.EnumerateArray())
                if (item.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                    foreach (var part in content.EnumerateArray())
                    {
                        var type = part.TryGetProperty("type", out var typeElement) ? typeElement.GetString() : null;
                        // A refusal part throws even if text was already collected from earlier
                        // parts.
                        if (type == "refusal") throw new InvalidOperationException("OpenAI declined the request under its content policy.");
                        if (type == "output_text" && part.TryGetProperty("text", out var text)) output.Append(text.GetString());
                    }

        // The method therefore never returns an empty string; an empty answer is an error.
        if (output.Length == 0) throw new InvalidOperationException("OpenAI returned no text output.");
        var answer = output.ToString();
        AiTaskContext.Current?.ReportProgress($"Received a {answer.Length:N0}-character response from {Key}/{modelId}.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", answer);
        Log.Debug("AI response from {Provider}/{ModelId}: {ResponseCharacters} characters", Key, modelId, answer.Length);
        return answer;
    }
    /// <summary>
    /// Unlike GenerateResponseAsync, no argument checks run here; a blank key is the first thing
    /// rejected.
    /// </summary>
    public override async Task<byte[]> GenerateImageAsync(
        IAiProviderSettings credentials,
        string modelId,
        string prompt,
        string aspectRatio,
        CancellationToken cancellationToken = default,
        byte[]? referenceImageBytes = null)
    {
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new InvalidOperationException("Add your OpenAI API key in API Keys & Settings first.");
        // The image endpoints take a single prompt, so the system instructions are prepended to it
        // with a blank line between.
        var instructions = AiProviderRequestInstructions.BuildSystemInstructions(
            Key,
            modelId,
            "Generate or edit the requested image using the selected provider model.");
        prompt = $"{instructions}{Environment.NewLine}{Environment.NewLine}{prompt}";
        // A non-empty reference image sends the call down the raw multipart edit path; otherwise
        // the SDK generation path is used.
        if (referenceImageBytes is { Length: > 0 })
        {
            AiTaskContext.Current?.ReportProgress($"Sending image-edit request to {Key}/{modelId}.");
            Log.Debug("AI image-edit request to {Provider}/{ModelId}; prompt characters {PromptLength}; aspect ratio {AspectRatio}; reference image bytes {ImageBytes}",
                Key, modelId, prompt.Length, aspectRatio, referenceImageBytes.Length);
            AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to finish editing the image.");
            var editedImageBytes = await EditImageAsync(apiKey, modelId, prompt, aspectRatio, referenceImageBytes, cancellationToken).ConfigureAwait(false);
            AiTaskContext.Current?.ReportProgress($"Image edit completed; received {editedImageBytes.Length:N0} bytes.");
            AiTaskContext.Current?.AddInteractionMessage("Assistant", $"Image edit completed; returned {editedImageBytes.Length:N0} image bytes.");
            Log.Debug("AI image-edit response from {Provider}/{ModelId}: {ImageBytes} bytes",
                Key, modelId, editedImageBytes.Length);
            return editedImageBytes;
        }
        Log.Debug("AI image request to {Provider}/{ModelId}; prompt characters {PromptLength}; aspect ratio {AspectRatio}; reference image bytes {ImageBytes}",
            Key, modelId, prompt.Length, aspectRatio, referenceImageBytes?.Length ?? 0);
        AiTaskContext.Current?.ReportProgress($"Sending image-generation request to {Key}/{modelId}.");
        // The SDK client points at the same ApiEndpoint as the raw HTTP calls. It is rebuilt on
        // every call and bound to the requested model.
        var imageClient = new OpenAI.OpenAIClient(new System.ClientModel.ApiKeyCredential(apiKey), new OpenAI.OpenAIClientOptions { Endpoint = new Uri(ApiEndpoint) }).GetImageClient(modelId);
        // A malformed aspect ratio throws ArgumentException here, before the request is sent.
        var size = GetSupportedSize(modelId, aspectRatio);
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to generate the image.");
        // dall-e-3 is asked for "hd" quality and every other model for "high".
        var response = await imageClient.GenerateImageAsync(prompt, new OpenAI.Images.ImageGenerationOptions
        {
            Size = size,
            Quality = modelId.Equals("dall-e-3", StringComparison.OrdinalIgnoreCase) ? "hd" : "high"
        }, cancellationToken).ConfigureAwait(false);
        var generatedImageBytes = response.Value.ImageBytes.ToArray();
        AiTaskContext.Current?.ReportProgress($"Image generation completed; received {generatedImageBytes.Length:N0} bytes.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", $"Image generation completed; returned {generatedImageBytes.Length:N0} image bytes.");
        Log.Debug("AI image response from {Provider}/{ModelId}: {ImageBytes} bytes", Key, modelId, generatedImageBytes.Length);
        return generatedImageBytes;
    }

    /// <summary>
    /// Posts a multipart form to the images/edits endpoint and decodes the first returned image
    /// from base64.
    /// </summary>
    private async Task<byte[]> EditImageAsync(
        string apiKey,
        string modelId,
        string prompt,
        string aspectRatio,
        byte[] referenceImageBytes,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{ApiEndpoint}/images/edits");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(modelId), "model");
        content.Add(new StringContent(prompt), "prompt");
        // The size is sent as a string from GetEditSize, so an invalid aspect ratio throws before
        // the request is sent.
        content.Add(new StringContent(GetEditSize(modelId, aspectRatio)), "size");
        // Quality is always "high" on this path, including for dall-e-3.
        content.Add(new StringContent("high"), "quality");
        var imageContent = new ByteArrayContent(referenceImageBytes);
        imageContent.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        // The reference bytes are labelled image/png with file name "origin.png" whatever their
        // actual format.
        content.Add(imageContent, "image", "origin.png");
        request.Content = content;

        using var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var responseBody = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"OpenAI image edit returned {(int)response.StatusCode}: {ReadApiError(responseBody)}");

        using var document = JsonDocument.Parse(responseBody);
        // Only the first data item's b64_json is used; any further images in the array are
        // ignored.
        var base64 = document.RootElement.TryGetProperty("data", out var data)
            && data.ValueKind == JsonValueKind.Array
            && data.GetArrayLength() > 0
            && data[0].TryGetProperty("b64_json", out var image)
            && image.ValueKind == JsonValueKind.String
                ? image.GetString()
                : null;
        // Missing or blank image data throws. Data that is not valid base64 makes
        // Convert.FromBase64String throw FormatException.
        if (string.IsNullOrWhiteSpace(base64))
            throw new InvalidOperationException("OpenAI image edit returned no base64 image data.");
        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Maps a "width:height" ratio to a size string. For dall-e-3 a band from 0.9 to 1.1 counts as
    /// square: 1.05 gives "1024x1024" and 16:9 (1.78) gives "1792x1024". Other models allow only
    /// 0.02 either side of 1, so 1.05 gives "1536x1024" and 9:16 (0.5625) gives "1024x1536".
    /// </summary>
    internal static string GetEditSize(string modelId, string aspectRatio)
    {
        // Exactly one colon is required, so "16:9:1" and "16" are rejected. NumberStyles.Float
        // tolerates surrounding spaces and decimals such as "2.35:1".
        var parts = aspectRatio.Split(':');
        if (parts.Length != 2
            || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height)
            || width <= 0 || height <= 0)
            throw new ArgumentException("Aspect ratio must be expressed as positive width:height values.", nameof(aspectRatio));
        var ratio = width / height;
        if (modelId.Equals("dall-e-3", StringComparison.OrdinalIgnoreCase))
            return ratio < 0.9 ? "1024x1792" : ratio > 1.1 ? "1792x1024" : "1024x1024";
        return Math.Abs(ratio - 1) < 0.02 ? "1024x1024" : ratio >= 1 ? "1536x1024" : "1024x1536";
    }

    /// <summary>
    /// Returns the API's error.message string when present. It returns a fixed text if the body is
    /// not JSON, and another if the message is absent or not a string.
    /// </summary>
    private static string ReadApiError(string responseBody)
    {
        try
        {
            using var document = JsonDocument.Parse(responseBody);
            if (document.RootElement.TryGetProperty("error", out var error)
                && error.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
                return message.GetString()!;
        }
        catch (JsonException) { return "The provider returned an unreadable error response."; }
        return "No error details were returned.";
    }

    /// <summary>
    /// Produces the SDK size for the generation path. For dall-e-3 any ratio below 1 is portrait,
    /// so 0.95 yields 1024x1792 here while GetEditSize returns "1024x1024". Ratios from 1 to 1.1
    /// stay square.
    /// </summary>
    private static OpenAI.Images.GeneratedImageSize GetSupportedSize(string modelId, string aspectRatio)
    {
        const double aspectRatioTolerance = 0.02; // Allow minor calculation differences for square ratios.
        var ratio = ParseAspectRatio(aspectRatio);
        var portrait = ratio < 1d;

        if (modelId.Equals("dall-e-3", StringComparison.OrdinalIgnoreCase))
            return portrait ? OpenAI.Images.GeneratedImageSize.W1024xH1792
                : ratio > 1.1 ? OpenAI.Images.GeneratedImageSize.W1792xH1024
                : OpenAI.Images.GeneratedImageSize.W1024xH1024;

        // GPT-image models only accept the three documented image dimensions.
        if (Math.Abs(ratio - 1d) < aspectRatioTolerance) return OpenAI.Images.GeneratedImageSize.W1024xH1024;
        // The non-square gpt-image sizes are built from explicit width and height values.
        return portrait ? new OpenAI.Images.GeneratedImageSize(1024, 1536)
            : new OpenAI.Images.GeneratedImageSize(1536, 1024);
    }

    /// <summary>
    /// Uses the same validation and error message as GetEditSize and returns width divided by
    /// height; "3:2" gives 1.5.
    /// </summary>
    private static double ParseAspectRatio(string aspectRatio)
    {
        var parts = aspectRatio.Split(':');
        if (parts.Length != 2
            || !double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var width)
            || !double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height)
            || width <= 0 || height <= 0)
            throw new ArgumentException("Aspect ratio must be expressed as positive width:height values.", nameof(aspectRatio));
        return width / height;
    }

    /// <summary>
    /// Check order matters. Image-generation prefixes win first, then excluded substrings, then the
    /// required text-model prefixes. So "gpt-image-1" is ImageGeneration, "gpt-4o-audio-preview" is
    /// None despite its prefix, "gpt-3.5-turbo" is text only, "o3-mini" also gets ImageInput, and
    /// "davinci-002" is None.
    /// </summary>
    private static AiModelCapability ClassifyOpenAiModel(string id)
    {
        // Lowercasing makes every following prefix and substring test case-insensitive.
        var name = id.ToLowerInvariant();
        if (name.StartsWith("gpt-image-", StringComparison.Ordinal) || name.StartsWith("dall-e-", StringComparison.Ordinal))
            return AiModelCapability.ImageGeneration;
        if (name.Contains("embed", StringComparison.Ordinal) || name.Contains("moderation", StringComparison.Ordinal)
            || name.Contains("whisper", StringComparison.Ordinal) || name.Contains("transcribe", StringComparison.Ordinal)
            || name.Contains("audio", StringComparison.Ordinal) || name.Contains("tts", StringComparison.Ordinal))
            return AiModelCapability.None;
        if (!(name.StartsWith("gpt-", StringComparison.Ordinal) || name.StartsWith("chatgpt-", StringComparison.Ordinal)
            || name.StartsWith("o1", StringComparison.Ordinal) || name.StartsWith("o3", StringComparison.Ordinal) || name.StartsWith("o4", StringComparison.Ordinal)))
            return AiModelCapability.None;

        var capability = AiModelCapability.TextGeneration;
        // GPT-4o, GPT-4.1 and GPT-5 use one multimodal endpoint for both text and image analysis.
        if (name.StartsWith("gpt-4o", StringComparison.Ordinal) || name.StartsWith("gpt-4.1", StringComparison.Ordinal)
            || name.StartsWith("gpt-5", StringComparison.Ordinal) || name.StartsWith("o1", StringComparison.Ordinal)
            || name.StartsWith("o3", StringComparison.Ordinal) || name.StartsWith("o4", StringComparison.Ordinal)) capability |= AiModelCapability.ImageInput;
        return capability;
    }
}
