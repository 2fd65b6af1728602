/*
 * Drives the catalog document forms the way a user would, on TestUiThread, against a fresh
 * CatalogSetup and the shared AI fixture. Each test opens a form inside TestUiThread.Run and finds
 * its controls by type through TestUiThread.All. It clicks buttons by caption and waits with
 * TestUiThread.Until for status text, callbacks or disposal. Results are checked in the catalog
 * store, in the background queue's task list and in the values the form's callbacks receive. Forms
 * that call the AI go through the fixture's router and vault, which CatalogSetup and some tests
 * fill with default providers and models.
 */
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Document.Transformations;
using ImageSystem.Services.Transformations;

namespace ImageSystem.Tests;

[Collection(AiStandInCollection.Name)]
public sealed class CatalogDocumentTests(AiStandInFixture fixture)
{

    /// <summary>
    /// Finds the first button anywhere under the form whose caption matches exactly, and clicks it.
    /// First throws if no caption matches, so a renamed button fails the test here.
    /// </summary>
    private static void Click(Form form, string text) => TestUiThread.All<Button>(form).First(button => button.Text == text).PerformClick();

    /// <summary>
    /// Joins the text of every label and every status strip item into one string, so a status
    /// message can be matched wherever the form shows it; a null text joins as empty.
    /// </summary>
    private static string Status(Form form) => string.Join(" ", TestUiThread.All<Label>(form).Select(label => label.Text)
        .Concat(TestUiThread.All<StatusStrip>(form).SelectMany(strip => strip.Items.Cast<ToolStripItem>()).Select(item => item.Text)));

    [Fact]
    public void ClothingStyleIsDraftedWithAiSavedAndDeletedThroughTheQueue()
    {
        using var catalog = new CatalogSetup(fixture);
        // Filled by the form's saved and deleted callbacks, which the test polls for with Until.
        Guid? saved = null;
        ClothingStyle? deleted = null;
        TestUiThread.Run(() =>
        {
            using var form = new ClothingStyleItemDocumentForm(catalog.Store, catalog.Queue, catalog.Completion,
                new ClothingStyleDocumentRequest(null), id => saved = id, item => deleted = item);
            form.Show();
            // The editors are the text boxes laid out in the form's table, taken in control order.
            // Index 0 is checked as the name and index 2 as the definition, and index 3 gets the
            // text the AI draft starts from.
            var editors = TestUiThread.All<TextBox>(form).Where(box => box.Parent is TableLayoutPanel).ToArray();
            editors[3].Text = "A rain-ready explorer look";
            Click(form, "Draft with AI");
            // Waits until the name editor has been filled and the status reports the draft, both
            // at once.
            TestUiThread.Until(() => editors[0].TextLength > 0 && Status(form).Contains("AI draft ready"));

            Click(form, "Save");
            TestUiThread.Until(() => saved is not null);
            var stored = Assert.Single(catalog.Store.GetClothingStyles(), style => style.Id == saved);
            // The store holds the trimmed editor texts, so surrounding spaces are not saved.
            Assert.Equal((editors[0].Text.Trim(), editors[2].Text.Trim()), (stored.Name, stored.Definition));

            Click(form, "Delete");
            TestUiThread.Until(() => deleted is not null);
            Assert.Equal(saved, deleted!.Id);
            Assert.DoesNotContain(catalog.Store.GetClothingStyles(), style => style.Id == saved);
        });
        // Both the save and the delete ran as named tasks on the background queue, and both
        // finished as Completed.
        Assert.Contains(catalog.Queue.GetTasks(), task => task.Name == "Save clothing style" && task.Status == BackgroundTaskStatus.Completed);
        Assert.Contains(catalog.Queue.GetTasks(), task => task.Name == "Delete clothing style" && task.Status == BackgroundTaskStatus.Completed);
    }

    [Fact]
    public void ClothingItemDocumentsCloseUntouchedOrAfterARefusedSaveAndSaveTheFixedEntry()
    {
        using var catalog = new CatalogSetup(fixture);
        // Counts taken before any form opens; each kind must end with exactly one more entry.
        var counts = (catalog.Store.GetClothingStyles().Count, catalog.Store.GetClothingQualities().Count);
        TestUiThread.Run(() =>
        {
            // The same scenario runs for the clothing style form (true) and then for the clothing
            // quality form (false).
            foreach (var style in new[] { true, false })
            {
                Form Open()
                {
                    Form form = style
                        ? new ClothingStyleItemDocumentForm(catalog.Store, catalog.Queue, catalog.Completion, new ClothingStyleDocumentRequest(null), _ => { }, _ => { })
                        : new ClothingQualityItemDocumentForm(catalog.Store, catalog.Queue, catalog.Completion, new ClothingQualityDocumentRequest(null), _ => { }, _ => { });
                    form.Show();
                    return form;
                }
                TextBox Editor(Form form, int index) => TestUiThread.All<TextBox>(form).Where(box => box.Parent is TableLayoutPanel).ElementAt(index);

                var untouched = Open();
                // A form with no edits closes at once, with no prompt and no save.
                untouched.Close();
                Assert.True(untouched.IsDisposed);

                // Without a definition the store refuses the save: the first close says so, the second discards;
                // a definition typed after the refusal is saved by the next close.
                foreach (var definition in new[] { null, "Fraying hems." })
                {
                    var form = Open();
                    Editor(form, 0).Text = "Unfinished";
                    form.Close();
                    TestUiThread.Until(() => Status(form).Contains("Close again to discard"));
                    Assert.False(form.IsDisposed);
                    if (definition is not null) Editor(form, 2).Text = definition;
                    form.Close();
                    // The second close finishes only while messages are pumped, so the test waits
                    // until the form is disposed.
                    TestUiThread.Until(() => form.IsDisposed);
                }
            }
        });
        // Only the pass that typed a definition saves, so each count rises by one; the untouched
        // form and the discarded entry add nothing.
        Assert.Equal((counts.Item1 + 1, counts.Item2 + 1), (catalog.Store.GetClothingStyles().Count, catalog.Store.GetClothingQualities().Count));
    }

    [Fact]
    public void SuggestedCategoriesAreAddedThroughTheAiPromptDocumentAndRejectedWhenTheirNamesExist()
    {
        using var catalog = new CatalogSetup(fixture);
        TestUiThread.Run(() =>
        {
            // apply keeps the result callback the categories form handed over, and answer keeps
            // the generated text, so the same answer can be applied a second time by hand.
            Action<string>? apply = null;
            string? answer = null;
            // The last argument is how the categories form asks for an AI prompt. Here it opens
            // the AI prompt document, generates, and pumps messages until generation completes, so
            // the click below returns only after the answer has been applied.
            using var form = new TransformationCategoriesDocumentForm(catalog.Store, catalog.Completion, _ => { },
                (prompt, instructions, image, applyResult) =>
                {
                    apply = applyResult;
                    using var ai = new AiTextPromptDocumentForm(fixture.Router, fixture.Vault, catalog.AiQueue,
                        new AiTextPromptDocumentRequest(prompt, instructions, image, text => applyResult(answer = text)));
                    ai.Show();
                    Click(ai, "Generate and apply");
                    TestUiThread.Until(() => Status(ai).Contains("Generation completed"));
                });
            form.Show();
            Click(form, "AI prompt...");
            // Three categories, each with three child categories holding three prompts each, give
            // 3, 9 and 27.
            Assert.Contains("Added 3 categories, 9 child categories, and 27 prompts.", Status(form));
            // The seeded catalog has seven categories, so everything after the seventh is new.
            var added = catalog.Store.GetCategories().Skip(7).ToArray();
            Assert.Equal(3, added.Length);
            var child = catalog.Store.GetChildren(added[0].Id)[0];
            Assert.Equal(3, catalog.Store.GetPrompts(child.Id).Count);
            Assert.All(catalog.Store.GetPrompts(child.Id), prompt => Assert.Contains(TransformationPromptDefaults.MandatoryInstructions, prompt.SystemInstructions));

            // The same answer again, in other letter case, names categories that now exist.
            apply!(answer!.ToUpperInvariant());
            Assert.Contains("already exists", Status(form));
            // Nothing from the repeat is added: seven seeded plus three added still makes ten.
            Assert.Equal(10, catalog.Store.GetCategories().Count);
        });
    }

    [Fact]
    public void ChildCategoryDocumentSavesAndReopensWithItsDefaultImageStyle()
    {
        using var catalog = new CatalogSetup(fixture);
        var category = catalog.Store.GetCategories()[0];
        TestUiThread.Run(() =>
        {
            // The first pass picks Comic and closes; the second opens a new form and expects Comic
            // to be shown, which proves that closing saved the choice.
            foreach (var pick in new[] { true, false })
            {
                using var form = new TransformationChildCategoryDocumentForm(catalog.Store, catalog.Completion, category,
                    new TransformationChildCategoryDocumentRequest(catalog.Store.GetChildren(category.Id)[0]), (_, _) => { }, (_, _, _, _) => { });
                form.Show();
                var style = TestUiThread.All<ComboBox>(form).Single();
                if (pick) style.SelectedIndex = style.FindStringExact("Comic");
                else Assert.Equal("Comic", style.Text);
                form.Close();
            }
        });
        Assert.Equal("Comic", catalog.Store.GetStyles().Single(style => style.Id == catalog.Store.GetChildren(category.Id)[0].DefaultStyleId).Name);
    }

    [Fact]
    public void ImageStylesDocumentDeletesAStyleAndClosesWithoutBringingItBack()
    {
        using var catalog = new CatalogSetup(fixture);
        var styles = catalog.Store.GetStyles().Count;
        TestUiThread.Run(() =>
        {
            using var form = new ImageStylesDocumentForm(catalog.Store, catalog.Completion);
            form.Show();
            var grid = TestUiThread.All<DataGridView>(form).Single();
            // Each row carries its style in Tag; setting the current cell to the Comic row selects
            // it.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => ((ImageTransformationStyle)row.Tag).Name == "Comic").Cells[0];
            form.Controls.OfType<TabControl>().Single().SelectedIndex = 1;
            Click(form, "Delete");
            Click(form, "Save");
            form.Close();
            // The form must close at once after the save, and the checks below show that closing
            // did not write Comic back.
            Assert.True(form.IsDisposed);
        });
        Assert.Equal(styles - 1, catalog.Store.GetStyles().Count);
        Assert.DoesNotContain(catalog.Store.GetStyles(), style => style.Name == "Comic");
    }

    [Fact]
    public void ImageDocumentShowsTheDecodedImageFittedInItsImageTab()
    {
        using var catalog = new CatalogSetup(fixture);
        string path = Path.Combine(catalog.Folder, "harbour.png");
        // A 60 by 40 PNG written into the catalog folder, so Dispose deletes it with the folder.
        using (var bitmap = new Bitmap(60, 40)) bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        TestUiThread.Run(() =>
        {
            using var form = new ImageSystem.Document.Image.ImageDocumentForm(path, catalog.Queue, (_, _) => { }, catalog.Store,
                new ImageTransformationRunner(catalog.Store, fixture.Router, fixture.Vault, catalog.Queue), () => catalog.Folder,
                _ => { }, _ => { }, (_, _, _) => { }, null, _ => { });
            form.Show();
            // The status shows the decoded pixel size once the image has loaded.
            TestUiThread.Until(() => Status(form).Contains("60 × 40 px"));
            Control canvas = form.Controls.OfType<TabControl>().Single().TabPages[0].Controls[0];
            // The canvas on the first tab is larger than 60 by 40, so the image is fitted to the
            // tab rather than shown at its own size.
            Assert.True(canvas.Width > 60 && canvas.Height > 40);

            // The Transformations tab keeps a selected child category across Refresh.
            var tree = TestUiThread.All<TreeView>(form).Single();
            // Selects the third child under the second top-level node. After Refresh the node at
            // the same place must be selected again, matched by id because Refresh may build new
            // nodes.
            tree.SelectedNode = tree.Nodes[1].Nodes[2];
            Click(form, "Refresh");
            Assert.Equal(((TransformationChildCategory)tree.Nodes[1].Nodes[2].Tag).Id, Assert.IsType<TransformationChildCategory>(tree.SelectedNode.Tag).Id);
        });
    }

    [Fact]
    public void ImageTransformationDocumentKeepsTheEditedPromptAndOffersApplyAgainAfterAFailure()
    {
        using var catalog = new CatalogSetup(fixture);
        var prompt = catalog.Store.GetAllPrompts()[0];
        var styles = catalog.Store.GetStyles();
        // Takes the last style, so that setting the style combo to index 0 later is a real change.
        var options = new ImageTransformationOptions(styles[styles.Count - 1], catalog.Store.GetClothingStyles()[0], catalog.Store.GetClothingQualities()[0], false, false);
        Exception? failure = null;
        TestUiThread.Run(() =>
        {
            using var form = new ImageTransformationDocumentForm(
                new ImageTransformationDocumentRequest("harbour.png", ".png", _ => throw new InvalidDataException("The source image is unreadable."),
                    prompt with { EditablePrompt = "Retry this prompt" }, options),
                () => catalog.Folder, catalog.Store, new ImageTransformationRunner(catalog.Store, fixture.Router, fixture.Vault, catalog.Queue),
                (exception, _, _) => failure = exception, _ => { }, (_, _, _, _) => { }, _ => { });
            form.Show();
            var editablePrompt = TestUiThread.All<TextBox>(form).Single(box => !box.ReadOnly);
            Assert.Equal("Retry this prompt", editablePrompt.Text);
            editablePrompt.Text = "My own prompt";
            TestUiThread.All<ComboBox>(form).Single(combo => combo.SelectedItem is ImageTransformationStyle).SelectedIndex = 0;
            // Changing the image style must not overwrite a prompt the user has edited.
            Assert.Equal("My own prompt", editablePrompt.Text);

            Click(form, "Analyze and generate");
            TestUiThread.Until(() => failure is not null);
            // After the failure the generate button is enabled again, so the user can apply again.
            Assert.True(TestUiThread.All<Button>(form).Single(button => button.Text == "Analyze and generate").Enabled);
        });
        Assert.IsType<InvalidDataException>(failure);
    }

    [Fact]
    public void ImageTransformationDocumentSavesTheGeneratedPngAndOpensIt()
    {
        using var catalog = new CatalogSetup(fixture);
        // Adds image generation defaults to the shared vault; like the text defaults, they stay
        // for later tests in the collection.
        var document = fixture.Vault.LoadDocument();
        document.DefaultProviders["ImageGeneration"] = "OpenAI";
        document.DefaultImageModels["OpenAI"] = "dall-e-3";
        fixture.Vault.SaveDocument(document);
        var output = Path.Combine(catalog.Folder, "output");
        using var source = new Bitmap(60, 40);
        // A solid-colour 60 by 40 PNG held in memory; the loader returns a new copy of its bytes
        // on each call.
        using (var graphics = Graphics.FromImage(source)) graphics.Clear(Color.SteelBlue);
        using var png = new MemoryStream();
        source.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        string? opened = null;
        Exception? failure = null;
        TestUiThread.Run(() =>
        {
            using var form = new ImageTransformationDocumentForm(
                new ImageTransformationDocumentRequest("harbour.png", ".png", _ => Task.FromResult(png.ToArray())),
                () => output, catalog.Store, new ImageTransformationRunner(catalog.Store, fixture.Router, fixture.Vault, catalog.Queue),
                (exception, _, _) => failure = exception, _ => { }, (_, _, _, _) => { }, path => opened = path);
            form.Show();
            Click(form, "Analyze and generate");
            // Waits for whichever comes first, the opened file or a failure, so a failure is
            // reported by the null check below rather than by a timeout.
            TestUiThread.Until(() => opened is not null || failure is not null);
        });
        Assert.Null(failure);
        // The output goes into a folder under the output root named after the source file, so
        // harbour.png gives Harbour, capitalised.
        Assert.Equal(Path.Combine(output, "Harbour"), Path.GetDirectoryName(opened));
        using var generated = Image.FromFile(opened!);
        // The file must be a PNG by its content, which is checked through the GUID of its decoded
        // format rather than its extension.
        Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, generated.RawFormat.Guid);
    }
}
