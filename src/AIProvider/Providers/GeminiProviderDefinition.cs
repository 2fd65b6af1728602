/*
 * Adds Veo video generation to the Gemini provider, which otherwise uses the base
 * OpenAI-compatible calls for text, vision and images. GenerateVideoAsync strips the
 * OpenAI-compatible suffix from the endpoint to reach the native API and posts a long-running
 * predict request. It then polls the returned operation every ten seconds until it is done and
 * downloads the first generated sample. Every request goes through CreateGeminiRequest, which
 * moves the key that CreateRequest put in the bearer header into the header the native API reads.
 */
using System.Text;
using System.Text.Json.Nodes;
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;
using ImageSystem.Services.TaskProcessing;

namespace ImageSystem.AIProvider.Providers;

/// <summary>
/// Google Gemini: text, vision and images through the Gemini API's OpenAI-compatible endpoint; video through the
/// Gemini API's long-running predict call on the same host.
/// </summary>
public sealed class GeminiProviderDefinition()
    : OpenAiCompatibleProviderDefinition(AiProviderKey.Gemini, "Gemini", "https://generativelanguage.googleapis.com/v1beta/openai")
{
    /// <summary>
    /// Model id placed in the predictLongRunning URL.
    /// </summary>
    private const string VideoModelId = "veo-3.0-generate-001";
    /// <summary>
    /// A separate client whose 15-minute timeout applies to each poll and to the download on its
    /// own, not to the whole wait.
    /// </summary>
    private static readonly HttpClient VideoHttpClient = new() { Timeout = TimeSpan.FromMinutes(15) };

    public override AiProviderCapabilities Capabilities =>
        AiProviderCapabilities.TextGeneration | AiProviderCapabilities.ImageGeneration | AiProviderCapabilities.ImageAnalysis;

    /// <summary>Starts a video generation from a prompt and a reference image, waits for it and returns the video bytes.</summary>
    public async Task<byte[]> GenerateVideoAsync(IAiProviderSettings credentials, string prompt, byte[] image, string aspectRatio,
        string duration, string resolution, CancellationToken cancellationToken = default, byte[]? audio = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        var nativeEndpoint = ApiEndpoint.EndsWith("/openai", StringComparison.OrdinalIgnoreCase) ? ApiEndpoint[..^"/openai".Length] : ApiEndpoint;
        var instance = new JsonObject { ["prompt"] = prompt };
        // A null or empty image is left out of the request, and an image that is sent is always
        // labelled as PNG.
        if (image is { Length: > 0 })
            instance["image"] = new JsonObject { ["bytesBase64Encoded"] = Convert.ToBase64String(image), ["mimeType"] = "image/png" };
        if (audio is { Length: > 0 })
            instance["audio"] = new JsonObject { ["bytesBase64Encoded"] = Convert.ToBase64String(audio), ["mimeType"] = "audio/mpeg" };
        // For duration, only the digits are kept, so "8s" and "8 seconds" both give 8; a duration
        // with no digits makes int.Parse throw FormatException.
        var body = new JsonObject
        {
            ["instances"] = new JsonArray(instance),
            ["parameters"] = new JsonObject
            {
                ["aspectRatio"] = aspectRatio,
                ["durationSeconds"] = int.Parse(new string(duration.Where(char.IsDigit).ToArray())),
                ["resolution"] = resolution
            }
        };
        using var start = CreateGeminiRequest(HttpMethod.Post, $"{nativeEndpoint}/models/{VideoModelId}:predictLongRunning", credentials);
        start.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        string operation;
        // The operation name in the start response is both the progress label and the path polled
        // below.
        using (var started = await SendAsync(VideoHttpClient, start, cancellationToken).ConfigureAwait(false))
            operation = started.RootElement.GetProperty("name").GetString()!;
        AiTaskContext.Current?.ReportProgress($"Waiting for Gemini video operation {operation}.");
        while (true)
        {
            // A new request is built for each poll, because an HttpRequestMessage cannot be sent
            // twice.
            using var poll = CreateGeminiRequest(HttpMethod.Get, $"{nativeEndpoint}/{operation}", credentials);
            using var state = await SendAsync(VideoHttpClient, poll, cancellationToken).ConfigureAwait(false);
            // A missing or false done means the operation is still running. A done operation that
            // carries an error object throws with the error's message.
            if (state.RootElement.TryGetProperty("done", out var done) && done.GetBoolean())
            {
                if (state.RootElement.TryGetProperty("error", out var error))
                    throw new InvalidOperationException($"Gemini video generation failed: {error.GetProperty("message").GetString()}");
                // Only the first generated sample is used; if any property on this path is
                // missing, GetProperty throws KeyNotFoundException.
                var uri = state.RootElement.GetProperty("response").GetProperty("generateVideoResponse")
                    .GetProperty("generatedSamples")[0].GetProperty("video").GetProperty("uri").GetString()!;
                // The download carries the same key header but skips SendAsync, because its body
                // is video bytes, not JSON.
                using var download = CreateGeminiRequest(HttpMethod.Get, uri, credentials);
                using var response = await VideoHttpClient.SendAsync(download, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            // Waits ten seconds between polls, and the token also cancels this wait.
            await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// CreateRequest throws when no key is stored, because Gemini is not an anonymous provider, so
    /// the Authorization header always exists when the key is moved to x-goog-api-key.
    /// </summary>
    private HttpRequestMessage CreateGeminiRequest(HttpMethod method, string url, IAiProviderSettings credentials)
    {
        var request = CreateRequest(method, url, credentials);
        request.Headers.Add("x-goog-api-key", request.Headers.Authorization!.Parameter);
        request.Headers.Authorization = null;
        return request;
    }
}
