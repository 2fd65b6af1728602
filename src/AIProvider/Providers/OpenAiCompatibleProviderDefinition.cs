/*
 * Makes every provider call in the OpenAI HTTP shape, so most providers are this class with a
 * different key, credential name and endpoint. Each call builds a JSON or multipart body, gets an
 * authorized request from CreateRequest and sends it through SendAsync. SendAsync turns a
 * non-success response into HttpRequestException with the provider's message, and the caller then
 * reads the answer from the parsed JSON. The constructor flag chooses between the responses API
 * and chat completions for text. Structured output adds a schema generated from the target type to
 * the text call and deserializes the reply.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;
using ImageSystem.Services.TaskProcessing;
using Serilog;

namespace ImageSystem.AIProvider.Providers;

/// <summary>
/// A provider that speaks the OpenAI HTTP API: <c>GET /models</c>, text through <c>/responses</c> or
/// <c>/chat/completions</c>, and <c>/images/generations</c> and <c>/images/edits</c>. The endpoint saved in the
/// provider vault takes the place of the default one.
/// </summary>
public class OpenAiCompatibleProviderDefinition(
    AiProviderKey key,
    string CredentialProviderName,
    string Endpoint,
    bool UseOpenAiResponses = false) : IAiProvider
{
    /// <summary>
    /// One client shared by every instance for text and image requests, each limited to ten
    /// minutes.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new() { Timeout = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive matching when structured replies
    /// are deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public AiProviderKey Key => key;
    public string CredentialProviderName { get; } = CredentialProviderName;
    public string DefaultApiEndpoint => Endpoint;
    public virtual string DefaultModelsEndpoint => Endpoint.TrimEnd('/') + "/models";
    public virtual bool IsAnonymousLocalProvider => false;
    /// <summary>
    /// Text generation only by default; GenerateImageAsync refuses to run unless a subclass adds
    /// ImageGeneration.
    /// </summary>
    public virtual AiProviderCapabilities Capabilities => AiProviderCapabilities.TextGeneration;

    /// <summary>The API endpoint saved in the provider vault, else the default.</summary>
    protected string ApiEndpoint => AiProviderVaultEndpoints.GetApiEndpoint(Key, DefaultApiEndpoint).TrimEnd('/');

    /// <summary>
    /// Reads the id and the optional owned_by of each item in the data array, uses the id as both
    /// id and display name, and infers capabilities from it. Any failure becomes an entry with no
    /// models and the error message, so one failing provider does not fail the whole catalog. Only
    /// a cancellation the caller asked for propagates; a timeout's cancellation is caught, because
    /// the caller's token is not cancelled then.
    /// </summary>
    public virtual async Task<AiProviderCatalogEntry> GetModelsAsync(HttpClient httpClient, IAiProviderSettings credentials, CancellationToken cancellationToken = default)
    {
        try
        {
            // A models endpoint saved in the vault replaces the default one.
            using var request = CreateRequest(HttpMethod.Get, AiProviderVaultEndpoints.GetModelsEndpoint(Key, DefaultModelsEndpoint), credentials);
            using var document = await SendAsync(httpClient, request, cancellationToken).ConfigureAwait(false);
            var models = document.RootElement.GetProperty("data").EnumerateArray()
                .Select(item => (Id: item.GetProperty("id").GetString()!, Owner: item.TryGetProperty("owned_by", out var owner) ? owner.GetString() : null))
                .Select(item => new AiCatalogModel(item.Id, item.Id, item.Owner ?? string.Empty, AiProviderVaultService.InferCapabilities(item.Id)))
                .ToArray();
            return new AiProviderCatalogEntry(Key, models);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            Log.Warning(exception, "Unable to list the models of {Provider}", Key);
            return new AiProviderCatalogEntry(Key, [], exception.Message);
        }
    }

    public virtual async Task<string> GenerateResponseAsync(IAiProviderSettings credentials, string modelId, string systemInstructions, string prompt,
        bool jsonOutput = false, byte[]? imageBytes = null, CancellationToken cancellationToken = default, string? jsonSchema = null)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(modelId);
        ArgumentException.ThrowIfNullOrWhiteSpace(prompt);
        // The instructions are rewritten for this provider and model, and the schema is appended
        // to the prompt, before either is logged, so the interaction log holds the text that is
        // actually sent.
        systemInstructions = AiProviderRequestInstructions.BuildSystemInstructions(Key, modelId, systemInstructions);
        if (jsonSchema is not null) prompt = AiProviderRequestInstructions.AddJsonSchemaInstructions(prompt, jsonSchema);
        AiTaskContext.Current?.AddInteractionMessage("System", systemInstructions);
        AiTaskContext.Current?.AddInteractionMessage("User", prompt);
        // Any image is labelled PNG in the data URL, whatever its bytes are.
        var image = imageBytes is { Length: > 0 } ? $"data:image/png;base64,{Convert.ToBase64String(imageBytes)}" : null;
        JsonObject body;
        if (UseOpenAiResponses)
        {
            // Responses API: the system text goes in instructions, and the input is a plain string
            // or, when there is an image, one user message with input_text and input_image parts.
            body = new JsonObject
            {
                ["model"] = modelId,
                ["instructions"] = systemInstructions,
                ["input"] = image is null ? prompt : new JsonArray(new JsonObject
                {
                    ["role"] = "user",
                    ["content"] = new JsonArray(
                        new JsonObject { ["type"] = "input_text", ["text"] = prompt },
                        new JsonObject { ["type"] = "input_image", ["image_url"] = image })
                })
            };
            // In this API the JSON format object sits flat under text.format.
            if (jsonSchema is not null || jsonOutput)
                body["text"] = new JsonObject { ["format"] = CreateJsonFormat(jsonSchema, nested: false) };
        }
        else
        {
            // Chat completions: a system message and a user message, whose content becomes text
            // and image_url parts when there is an image.
            body = new JsonObject
            {
                ["model"] = modelId,
                ["messages"] = new JsonArray(
                    new JsonObject { ["role"] = "system", ["content"] = systemInstructions },
                    new JsonObject
                    {
                        ["role"] = "user",
                        ["content"] = image is null ? prompt : new JsonArray(
                            new JsonObject { ["type"] = "text", ["text"] = prompt },
                            new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = image } })
                    })
            };
            // In chat completions the schema is nested under json_schema inside response_format.
            if (jsonSchema is not null || jsonOutput)
                body["response_format"] = CreateJsonFormat(jsonSchema, nested: true);
        }

        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to respond.");
        using var request = CreateRequest(HttpMethod.Post, ApiEndpoint + (UseOpenAiResponses ? "/responses" : "/chat/completions"), credentials);
        request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var document = await SendAsync(SharedHttpClient, request, cancellationToken).ConfigureAwait(false);
        var root = document.RootElement;
        // For the responses API, the output_text parts of all output items are joined in order,
        // and items without content are skipped. For chat, the first choice's message content is
        // taken, and a null content throws at the check below.
        var answer = UseOpenAiResponses
            ? string.Concat(root.GetProperty("output").EnumerateArray()
                .SelectMany(item => item.TryGetProperty("content", out var content) ? content.EnumerateArray() : Enumerable.Empty<JsonElement>())
                .Where(part => part.TryGetProperty("type", out var type) && type.GetString() == "output_text")
                .Select(part => part.GetProperty("text").GetString()))
            : root.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
        if (string.IsNullOrEmpty(answer)) throw new InvalidOperationException($"{Key} returned no text output.");
        AiTaskContext.Current?.AddInteractionMessage("Assistant", answer!);
        return answer!;
    }

    /// <summary>
    /// Asks GenerateResponseAsync for JSON under a schema generated from T, trims the reply,
    /// removes any Markdown code fence and deserializes what is left.
    /// </summary>
    public virtual async Task<T> GenerateStructuredResponseAsync<T>(IAiProviderSettings credentials, string modelId, string systemInstructions, string prompt,
        byte[]? imageBytes = null, CancellationToken cancellationToken = default)
    {
        var response = (await GenerateResponseAsync(credentials, modelId, systemInstructions, prompt, jsonOutput: true, imageBytes,
            cancellationToken, AiJsonSchemaGenerator.Generate(typeof(T))).ConfigureAwait(false)).Trim();
        // Example: "```json\n{...}\n```" has its first newline at index 7, so the text from index
        // 8 up to the last fence is kept. A reply with an opening fence and no closing one is left
        // as it is and fails to parse.
        if (response.StartsWith("```", StringComparison.Ordinal) && response.IndexOf('\n') is > 0 and var start && response.LastIndexOf("```", StringComparison.Ordinal) > start)
            response = response[(start + 1)..response.LastIndexOf("```", StringComparison.Ordinal)];
        // A reply of JSON null deserializes to null and throws InvalidDataException.
        return JsonSerializer.Deserialize<T>(response, WebJson)
            ?? throw new InvalidDataException($"{Key} returned an empty structured response.");
    }

    public virtual async Task<byte[]> GenerateImageAsync(IAiProviderSettings credentials, string modelId, string prompt, string aspectRatio,
        CancellationToken cancellationToken = default, byte[]? referenceImageBytes = null)
    {
        if (!Capabilities.HasFlag(AiProviderCapabilities.ImageGeneration))
            throw new NotSupportedException($"{Key} does not generate images.");
        // A non-empty reference image selects the edits endpoint with a multipart form; otherwise
        // a JSON request asks for one base64 image.
        var edit = referenceImageBytes is { Length: > 0 };
        using var request = CreateRequest(HttpMethod.Post, ApiEndpoint + (edit ? "/images/edits" : "/images/generations"), credentials);
        if (edit)
        {
            var image = new ByteArrayContent(referenceImageBytes!);
            image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            // The reference is sent as PNG with the file name origin.png. In both branches the
            // size comes from OpenAiProviderDefinition.GetEditSize for the model and aspect ratio.
            request.Content = new MultipartFormDataContent { { new StringContent(modelId), "model" }, { new StringContent(prompt), "prompt" }, { image, "image", "origin.png" }, { new StringContent(OpenAiProviderDefinition.GetEditSize(modelId, aspectRatio)), "size" } };
        }
        else
        {
            var body = new JsonObject { ["model"] = modelId, ["prompt"] = prompt, ["n"] = 1, ["response_format"] = "b64_json", ["size"] = OpenAiProviderDefinition.GetEditSize(modelId, aspectRatio) };
            request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        }
        AiTaskContext.Current?.ReportProgress($"Waiting for {Key}/{modelId} to {(edit ? "edit" : "generate")} the image.");
        using var document = await SendAsync(SharedHttpClient, request, cancellationToken).ConfigureAwait(false);
        // Decodes the b64_json of the first data item; a reply without that property throws
        // KeyNotFoundException.
        return Convert.FromBase64String(document.RootElement.GetProperty("data")[0].GetProperty("b64_json").GetString()!);
    }

    /// <summary>Creates a request carrying the selected named key, or none for a local provider without one.</summary>
    protected HttpRequestMessage CreateRequest(HttpMethod method, string url, IAiProviderSettings credentials)
    {
        // A missing key throws here, before any request exists, except for an anonymous local
        // provider.
        var apiKey = AiProviderKeyStore.GetApiKey(credentials, CredentialProviderName);
        if (string.IsNullOrWhiteSpace(apiKey) && !IsAnonymousLocalProvider)
            throw new InvalidOperationException($"Add your {Key} API key in API Keys & Settings first.");
        var request = new HttpRequestMessage(method, url);
        // When the key is blank, the request has no Authorization header at all.
        if (!string.IsNullOrWhiteSpace(apiKey)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        return request;
    }

    /// <summary>Sends the request and returns its JSON body, or throws with the provider's error message.</summary>
    protected async Task<JsonDocument> SendAsync(HttpClient httpClient, HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read as text before the status is checked, so an error message can be parsed
        // from it.
        using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // Accepts error either as a plain string or as an object with a message; a body that
            // is not JSON or has another shape keeps the default message.
            var message = "No error details were returned.";
            try
            {
                using var error = JsonDocument.Parse(body);
                if (error.RootElement.TryGetProperty("error", out var details))
                    message = details.ValueKind == JsonValueKind.String ? details.GetString()! : details.GetProperty("message").GetString()!;
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException) { }
            throw new HttpRequestException($"{Key} returned {(int)response.StatusCode}: {message}");
        }
        // The caller owns the returned document and must dispose it.
        return JsonDocument.Parse(body);
    }

    /// <summary>
    /// With a schema, nested gives {type: json_schema, json_schema: {name, strict, schema}} for
    /// chat completions, and flat gives {name, strict, schema, type: json_schema} for the responses
    /// API. Without a schema, both get {type: json_object}.
    /// </summary>
    private static JsonObject CreateJsonFormat(string? jsonSchema, bool nested)
    {
        if (jsonSchema is null) return new JsonObject { ["type"] = "json_object" };
        var schema = new JsonObject { ["name"] = "structured_response", ["strict"] = true, ["schema"] = JsonNode.Parse(jsonSchema) };
        if (nested) return new JsonObject { ["type"] = "json_schema", ["json_schema"] = schema };
        schema["type"] = "json_schema";
        return schema;
    }
}
