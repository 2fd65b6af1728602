/*
 * Runs the AI provider layer end to end against a local AiStandInServer. The fixture points
 * XDG_CONFIG_HOME at a temporary profile, fills a vault there with two OpenAI keys, one Groq key
 * and one Gemini key, all aimed at the server's paths, and builds the catalog and router over that
 * vault. Several tests check both the result and the requests the server recorded (path,
 * Authorization header, body). Every test shares the one fixture, so vault changes persist from
 * test to test: the key and vision-default tests put the vault back, and the import tests work in
 * separate subfolders of the profile.
 */
using ImageSystem.AIProvider.Models;
using ImageSystem.AIProvider.Services;
using ImageSystem.StandIns;

namespace ImageSystem.Tests;

/// <summary>Starts the AI stand-in server and fills a provider vault in a temporary profile through the Providers-manager stand-in.</summary>
public sealed class AiStandInFixture : IDisposable
{
    /// <summary>
    /// Read before the constructor overwrites the variable, so Dispose can restore it; a null value
    /// removes the variable again.
    /// </summary>
    private readonly string? _previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    /// <summary>
    /// The Profile and Server initializers run before this body, so the profile path and the server
    /// URL already exist here.
    /// </summary>
    public AiStandInFixture()
    {
        // Under Mono the application-data folder, and with it the vault and DPAPI keys, follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Profile);
        // Constructed only after the variable changes, so the vault at its default location lands
        // in the temporary profile.
        Vault = new AiProviderVaultService();
        ProvidersManagerStandIn.Configure(Vault, "OpenAI", Server.BaseUrl + "/v1", "first", "key-one", AiStandInServer.DefaultModels);
        // A second key on the same OpenAI endpoint: the text test picks "second" by name and
        // expects key-two in the header, so the import must keep both keys.
        ProvidersManagerStandIn.Configure(Vault, "OpenAI", Server.BaseUrl + "/v1", "second", "key-two", AiStandInServer.DefaultModels);
        // Groq and Gemini use the server's own path prefixes, and later assertions match requests
        // on /openai/v1/chat/completions by that prefix.
        ProvidersManagerStandIn.Configure(Vault, "Groq", Server.BaseUrl + "/openai/v1", "groq", "key-groq", AiStandInServer.DefaultModels);
        ProvidersManagerStandIn.Configure(Vault, "Gemini", Server.BaseUrl + "/v1beta/openai", "gemini", "key-gemini", AiStandInServer.DefaultModels);
        Catalog = new AiModelCatalogService(Vault);
        Router = new AiOrchestratorService(Vault, Catalog, new PngAiImageProcessor());
    }

    public string Profile { get; } = Path.Combine(Path.GetTempPath(), "ImageSystem.AiTests." + Guid.NewGuid().ToString("N"));
    public AiStandInServer Server { get; } = new();
    public AiProviderVaultService Vault { get; }
    public AiModelCatalogService Catalog { get; }
    public AiOrchestratorService Router { get; }

    public void Dispose()
    {
        // Stops the server before the profile folder is deleted, and restores the variable so that
        // code running afterwards sees the original profile again.
        Server.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfigHome);
        Directory.Delete(Profile, recursive: true);
    }
}

/// <summary>
/// Shares one AiStandInFixture through the named collection, so these tests run one after another
/// against the same server and vault.
/// </summary>
[Collection(AiStandInCollection.Name)] public sealed class AiProviderTests(AiStandInFixture fixture)
{
    private IAiProviderRouter Router => fixture.Router;

    [Fact]
    public async Task TextGoesThroughTheRouterWithTheNamedKey()
    {
        // apiKeyName chooses the key by its name, and the Authorization header the server recorded
        // shows which key was sent.
        var text = await Router.GenerateTransformationTextAsync(AiProviderKey.OpenAI, "Answer briefly.", "Describe a red fox",
            apiKeyName: "second", modelId: "gpt-4o-mini");

        Assert.Contains("Describe a red fox", text);
        // Last picks the newest request on that path, so requests sent by earlier tests on the
        // same path do not affect this check.
        Assert.Equal("Bearer key-two", fixture.Server.Requests.Last(request => request.Path == "/v1/responses").Authorization);

        // A request without system instructions carries only the provider context.
        var plain = await ImageSystem.AIProvider.Providers.AiProviderFactory.Get(AiProviderKey.Groq)
            .GenerateResponseAsync(fixture.Vault.Load(), "gpt-4o-mini", null!, "Name a harbour bird");
        Assert.Contains("Name a harbour bird", plain);

        // The named OpenAI key is used even when a key saved under the ChatGPT alias comes first.
        var saved = fixture.Vault.LoadDocument();
        var document = fixture.Vault.LoadDocument();
        document.Providers.Add(new AiProviderVaultProvider { Id = "ChatGPT", Name = "ChatGPT" });
        document.Keys.Add(new AiProviderVaultKey { ProviderId = "ChatGPT", Name = "other", Value = "key-other" });
        fixture.Vault.SaveDocument(document);
        try
        {
            await Router.GenerateTransformationTextAsync(AiProviderKey.OpenAI, "Answer briefly.", "Describe a hare", apiKeyName: "second", modelId: "gpt-4o-mini");
            Assert.Equal("Bearer key-two", fixture.Server.Requests.Last(request => request.Path == "/v1/responses").Authorization);
        }
        finally { fixture.Vault.SaveDocument(saved); }
    }

    [Fact]
    public async Task StructuredResponsesDeserializeIntoRecords()
    {
        // Post text goes to ChatGPT and structured output to Groq, so one call tests each of the
        // two providers.
        var post = await Router.GeneratePostAndImagePromptAsync("Autumn walks", "Warm", AiTextProvider.ChatGPT);
        var suggestions = await Router.GenerateStructuredTransformationResponseAsync<RssArticlePostSuggestions>(
            AiProviderKey.Groq, "Suggest a post.", "An article about tides");

        // Passes only when at least one text field has content and no clarifying question came
        // back; either an all-empty result or a question fails it.
        Assert.False(string.IsNullOrWhiteSpace(post.Caption + post.ImagePrompt + post.Feeling) || post.ClarifyingQuestion.Length > 0);
        // Three distinct values show that each JSON field was mapped to its own property rather
        // than one value landing in all three.
        Assert.Equal(3, new[] { suggestions.EnglishTopic, suggestions.PostInstructions, suggestions.ImageInstructions }.Distinct().Count());
        Assert.Contains(fixture.Server.Requests, request => request.Path == "/openai/v1/chat/completions" && request.Authorization == "Bearer key-groq");
    }

    [Fact]
    public async Task ImagesAreGeneratedAndEditedAsPng()
    {
        // A 3:2 ratio is landscape, which the width-greater-than-height check confirms after the
        // bytes are decoded.
        var generated = await Router.GenerateImageBytesAsync("A lighthouse at dusk", AiImageProvider.OpenAIImage, aspectRatio: "3:2");
        // Passing the first image as the reference makes this an edit, so a request to
        // /v1/images/edits is expected below.
        var edited = await Router.GenerateImageBytesAsync("Add snow", AiImageProvider.OpenAIImage, aspectRatio: "3:2", referenceImageBytes: generated);

        using var first = Decode(generated);
        using var second = Decode(edited);
        Assert.True(first.Width > first.Height);
        // Parses the JSON body of the latest generation request and requires its quality field to
        // be "hd".
        Assert.Equal("hd", System.Text.Json.Nodes.JsonNode.Parse(fixture.Server.Requests.Last(request => request.Path == "/v1/images/generations").Body)!["quality"]!.GetValue<string>());
        // The Gemini image route must honour the same 3:2 landscape ratio.
        using var gemini = Decode(await Router.GenerateImageBytesAsync("A lighthouse at dusk", AiImageProvider.GoogleImage, aspectRatio: "3:2"));
        Assert.True(gemini.Width > gemini.Height);
        Assert.Contains(fixture.Server.Requests, request => request.Path == "/v1/images/edits");
    }

    [Fact]
    public async Task VideoComesBackFromTheGeminiOperation()
    {
        // A generated image is passed along as the starting frame for the video request.
        var frame = await Router.GenerateImageBytesAsync("A harbour", AiImageProvider.OpenAIImage);
        var video = await fixture.Router.GenerateVideoBytesAsync(AiVideoProvider.GoogleGeminiOmni, "Waves roll in", frame);

        Assert.NotEmpty(video);
        // A recorded path ending in ":download" shows that the video bytes were fetched through
        // the operation's download step.
        Assert.Contains(fixture.Server.Requests, request => request.Path.EndsWith(":download", StringComparison.Ordinal));
    }

    [Fact]
    public async Task CatalogListsTheModelsWithCapabilities()
    {
        var catalog = await fixture.Catalog.GetCatalogAsync(forceRefresh: true);
        var openAi = catalog.Providers.Single(entry => entry.Provider == AiProviderKey.OpenAI);

        Assert.Null(openAi.Error);
        // Capabilities is a flags value that must match exactly: gpt-4o-mini has text plus image
        // input, and dall-e-3 has image generation only.
        Assert.Equal(AiModelCapability.TextGeneration | AiModelCapability.ImageInput, openAi.Models.Single(model => model.Id == "gpt-4o-mini").Capabilities);
        Assert.Equal(AiModelCapability.ImageGeneration, openAi.Models.Single(model => model.Id == "dall-e-3").Capabilities);
        // Anthropic has no entry in this vault, so its catalog entry carries an Error instead of
        // models.
        Assert.NotNull(catalog.Providers.Single(entry => entry.Provider == AiProviderKey.Anthropic).Error);
    }

    [Fact]
    public async Task ModelResolutionPrefersTheVaultDefaultThenTheCatalog()
    {
        // With no vault default, resolution falls back to the catalog, where dall-e-3 is the
        // OpenAI model with ImageGeneration.
        Assert.Equal("dall-e-3", await fixture.Catalog.ResolveModelAsync(AiProviderKey.OpenAI, AiModelCapability.ImageGeneration));

        var settings = fixture.Vault.Load();
        // A vision default saved in the vault under the provider id "OpenAI" must win over what
        // the catalog offers.
        settings.DefaultVisionModels["OpenAI"] = "vision-default";
        fixture.Vault.SaveDefaults(settings);
        Assert.Equal("vision-default", await fixture.Catalog.ResolveModelAsync(AiProviderKey.OpenAI, AiModelCapability.ImageInput));
        // Removed and saved again so that later tests resolve vision models from the catalog.
        settings.DefaultVisionModels.Remove("OpenAI");
        fixture.Vault.SaveDefaults(settings);

        // Anthropic has neither a vault default nor catalog models, so resolution has no answer
        // and throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => fixture.Catalog.ResolveModelAsync(AiProviderKey.Anthropic, AiModelCapability.TextGeneration));
    }

    [Fact]
    public async Task ProviderErrorsReachTheCaller()
    {
        var error = await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => Router.GenerateTransformationTextAsync(
            AiProviderKey.Groq, "Answer briefly.", "Hello", modelId: "no-such-model"));

        // The server's own error text for the unknown model must survive into the exception
        // message.
        Assert.Contains("'no-such-model' does not exist", error.Message);
    }

    [Fact]
    public void VaultExportsAndImportsWithAPassword()
    {
        var export = Path.Combine(fixture.Profile, "export.json");
        fixture.Vault.Export(export, "correct horse");
        // A separate vault in its own subfolder, so importing into it leaves the shared fixture
        // vault untouched.
        var copy = new AiProviderVaultService(Path.Combine(fixture.Profile, "copy"));

        // A wrong password must fail decryption before anything is imported; the correct one then
        // brings in key-two under its name.
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => copy.Import(export, "wrong password"));
        copy.Import(export, "correct horse");
        Assert.Contains(copy.LoadDocument().Keys, key => key.Name == "second" && key.Value == "key-two");
    }

    [Fact]
    public void FacePageVaultKeysAreImported()
    {
        var facePage = Path.Combine(fixture.Profile, "vault.dat");
        // A DPAPI-protected JSON holding one top-level OpenAI key and one named Groq key, so the
        // import must report a count of 2.
        File.WriteAllBytes(facePage, System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(
            "{\"OpenAiApiKey\":\"face-openai\",\"ProviderApiKeys\":{\"Groq\":{\"work\":\"face-groq\"}}}"),
            null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
        var vault = new AiProviderVaultService(Path.Combine(fixture.Profile, "facepage"));

        Assert.Equal(2, vault.ImportFacePageVault(facePage));
        Assert.Contains(vault.LoadDocument().Keys, key => key.ProviderId == "OpenAI" && key.Value == "face-openai");
    }

    [Fact]
    public void VaultExportsAndImportsWithoutAPassword()
    {
        var export = Path.Combine(fixture.Profile, "plain.json");
        fixture.Vault.Export(export);
        var copy = new AiProviderVaultService(Path.Combine(fixture.Profile, "plain"));

        // An export without a password is imported without one as well, and the named Groq key
        // must come through.
        copy.Import(export);
        Assert.Contains(copy.LoadDocument().Keys, key => key.Name == "groq" && key.Value == "key-groq");
    }

    [Fact]
    public void LegacyAiSettingsAreImportedOnce()
    {
        var settings = Path.Combine(fixture.Profile, "ai-settings.json");
        // The legacy ChatGPT section maps to the OpenAI provider id and Imagen to Gemini, as the
        // assertions below require.
        File.WriteAllText(settings, """
            {"PreferFreeEngines":true,
             "ChatGPT":{"IsEnabled":true,"Models":["gpt-4o-mini"],"Keys":[{"Name":"old","Key":"key-old"}],"SelectedKeyName":"old","PreferredModel":"gpt-4o-mini"},
             "Imagen":{"Models":["imagen-3.0-generate-002"],"PreferredModel":"imagen-3.0-generate-002"},
             "AdditionalEngines":{"Mistral":{"EndpointUrl":"http://127.0.0.1:9/v1","Models":[{"Id":"mistral-small"}]}}}
            """);
        var vault = new AiProviderVaultService(Path.Combine(fixture.Profile, "legacy"));

        Assert.True(LegacyAiSettingsImporter.ImportIfNeeded(vault, settings));
        var document = vault.LoadDocument();
        Assert.Contains(document.Keys, key => key.ProviderId == "OpenAI" && key.Name == "old" && key.Value == "key-old");
        Assert.Equal("old", document.SelectedKeys["OpenAI"]);
        Assert.Equal("gpt-4o-mini", document.DefaultTextModels["OpenAI"]);
        Assert.Equal("imagen-3.0-generate-002", document.DefaultImageModels["Gemini"]);
        // Imagen gives Gemini only an image default; no text default may be derived from it.
        Assert.False(document.DefaultTextModels.ContainsKey("Gemini"));
        // An entry under AdditionalEngines becomes a provider of its own, keeping its endpoint and
        // its model list.
        Assert.Equal("http://127.0.0.1:9/v1", document.Providers.Single(provider => provider.Id == "Mistral").Endpoint);
        Assert.Contains(document.Models, model => model.ProviderId == "Mistral" && model.Id == "mistral-small");
        // A second call on the same vault and file returns false, so the legacy import happens
        // only once.
        Assert.False(LegacyAiSettingsImporter.ImportIfNeeded(vault, settings));
    }

    [Fact]
    public async Task PageTextDefinitionsAnswerFromTheirInput()
    {
        var concept = await fixture.Router.RewritePageConceptAsync("Tide Watchers", "Coastal notes", ["Low tide today"], AiTextProvider.ChatGPT);
        var style = await fixture.Router.DefineWritingStyleAsync("Plainspoken", string.Empty, AiTextProvider.ChatGPT);
        var tone = await fixture.Router.DefinePostToneAsync("Wistful", "Quiet longing", AiTextProvider.ChatGPT);
        var imageStyle = await fixture.Router.DefineImageStyleAsync("Linocut", string.Empty, AiTextProvider.ChatGPT);
        var prompt = await fixture.Router.GenerateImagePromptFromCaptionAsync("Gulls over the harbour wall", AiTextProvider.ChatGPT);

        // Each result must echo its input name, which shows that the input reached the request.
        Assert.Contains("Tide Watchers", concept);
        Assert.Contains("Plainspoken", style);
        Assert.Contains("Wistful", tone);
        Assert.Contains("Linocut", imageStyle);
        Assert.False(string.IsNullOrWhiteSpace(prompt));
        // Only the newest /v1/responses request is inspected, and that request belongs to the
        // caption-to-prompt call made last.
        Assert.Contains("Gulls over the harbour wall", fixture.Server.Requests.Last(request => request.Path == "/v1/responses").Body);
    }

    [Fact]
    public async Task PageTopicsAreReadFromAJsonList()
    {
        var topics = await fixture.Router.SuggestPageTopicsAsync("Tide Watchers", "1234", "Coastal notes", ["Storms"], [], AiTextProvider.Groq);

        // Three distinct topics show that the JSON list was split into separate entries.
        Assert.Equal(3, topics.Distinct().Count());
        Assert.Contains("Tide Watchers", fixture.Server.Requests.Last(request => request.Path == "/openai/v1/chat/completions").Body);
    }

    [Fact]
    public async Task ImageBearingRequestsSendTheImageToAVisionModel()
    {
        // A 40x20 PNG; the RSS instructions must state exactly these dimensions, so the image has
        // to be read before the request is built.
        using var bitmap = new Bitmap(40, 20);
        using var png = new MemoryStream();
        bitmap.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        var options = new PostGenerationOptions("Tide Watchers", "Harbour mornings", "Warm", "Short (<100 words)", "Plain", string.Empty, AiTextProvider.Groq);
        var article = new AiArticle("Coast News", "Spring tides", "Tides run high", string.Empty, "Ann", "http://127.0.0.1/tides", string.Empty);

        var post = await fixture.Router.GenerateImagePostContentAsync(options, png.ToArray());
        var instructions = await fixture.Router.SuggestRssArticleInstructionsAsync(article, forImage: true, string.Empty, null, png.ToArray(), AiTextProvider.Groq);

        // The caption must draw on the page description from the options, and no clarifying
        // question may come back.
        Assert.Contains("Harbour mornings", post.Caption);
        Assert.Empty(post.ClarifyingQuestion);
        Assert.Contains("The attached image is 40x20 pixels.", instructions);
    }

    [Fact]
    public async Task AnalysisRunsThroughTheAiTaskQueue()
    {
        // Disposed at the end of the test; the single Completed task checked below shows the
        // analysis ran as one queue task.
        using var queue = new ImageSystem.Services.TaskProcessing.AiTaskQueueService();
        var analysis = new ImageSystem.Services.Admin.Infrastructure.AI.AiAnalysisService(
            new ImageSystem.Services.Admin.Infrastructure.AI.GalvazaAiModuleAdapter(fixture.Vault, fixture.Catalog, queue));

        var answer = await analysis.AnalyzeDatasetAsync("Disk usage", "{\"used\":42}", "Summarize the usage");

        Assert.Contains("Context: Disk usage", answer);
        Assert.Equal(ImageSystem.Services.TaskProcessing.BackgroundTaskStatus.Completed,
            Assert.Single(((ImageSystem.Services.TaskProcessing.IBackgroundTaskSource)queue).GetTasks()).Status);
    }

    [Fact]
    public void CatalogBrowserShowsLiveCatalogsAndSavesDefaultsPerPurpose() => TestUiThread.Run(() =>
    {
        // An MDI container is needed because the provider document opens as an MDI child, which
        // the MdiChildren lookup below relies on.
        using var owner = new Form { IsMdiContainer = true };
        owner.Show();
        var layout = new ImageSystem.Document.Common.WindowLayoutService(Path.Combine(fixture.Profile, "layout.json"));
        var factory = new ImageSystem.Document.Shared.LocalDocumentFactory(new ServiceCollectionProvider(layout));

        ImageSystem.Document.Common.AiProviderSelectionDocuments.Open(factory, owner, fixture.Vault, fixture.Catalog, layout, "Tests");
        var grid = TestUiThread.All<DataGridView>(owner).Single();
        // The grid fills from the live catalog without blocking, so this waits until some row
        // shows the combined capability text.
        TestUiThread.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => row.Cells["Capabilities"].Value as string == "Text, Vision, Image generation"));
        var openAi = grid.Rows.Cast<DataGridViewRow>().Single(row => row.Tag is AiProviderKey.OpenAI);
        openAi.Cells["DefaultImageGeneration"].Value = true;
        // Moving the current cell ends the edit on the tick before the button opens the OpenAI
        // provider document.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => row.Tag is AiProviderKey.OpenAI).Cells[0];
        TestUiThread.All<Button>(owner).Single(button => button.Text == "Open provider").PerformClick();

        Assert.Equal("OpenAI", fixture.Vault.Load().DefaultProviders["ImageGeneration"]);
        // Unticking the saved default keeps it, and the grid shows it ticked again.
        grid.Rows.Cast<DataGridViewRow>().Single(row => row.Tag is AiProviderKey.OpenAI).Cells["DefaultImageGeneration"].Value = false;
        Assert.Equal(true, grid.Rows.Cast<DataGridViewRow>().Single(row => row.Tag is AiProviderKey.OpenAI).Cells["DefaultImageGeneration"].Value);
        Assert.Equal("OpenAI", fixture.Vault.Load().DefaultProviders["ImageGeneration"]);
        var providerDocument = Assert.Single(owner.MdiChildren.OfType<ImageSystem.Document.Common.AiProviderSelectionProviderDocumentForm>(), form => form.Provider == AiProviderKey.OpenAI);
        var models = TestUiThread.All<DataGridView>(providerDocument).First();
        // The models grid also loads without blocking, so this waits for its first row before
        // editing it.
        TestUiThread.Until(() => models.Rows.Count > 0);
        // Ticking and then unticking the first model's default leaves it ticked, the same rule the
        // provider grid keeps.
        models.Rows[0].Cells[0].Value = true;
        models.Rows[0].Cells[0].Value = false;
        Assert.Equal(true, models.Rows[0].Cells[0].Value);
    });

    private sealed class ServiceCollectionProvider(ImageSystem.Document.Common.WindowLayoutService layout) : IServiceProvider
    {
        /// <summary>
        /// Answers only for WindowLayoutService and returns null for every other type.
        /// </summary>
        public object? GetService(Type type) => type == typeof(ImageSystem.Document.Common.WindowLayoutService) ? layout : null;
    }

    /// <summary>
    /// The stream stays open because Image.FromStream needs it for the image's whole lifetime.
    /// </summary>
    private static Image Decode(byte[] png) => Image.FromStream(new MemoryStream(png));
}
