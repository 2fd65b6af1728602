/*
 * Checks the SQLite-backed transformation catalog store against a fresh database file in a
 * temporary folder for each test. Each test opens the store with Open, which builds a new store on
 * the same file, so a second Open acts like a new session over data already saved. The tests check
 * the seeded contents, upgrading an older four-table database, name uniqueness, delete-and-restore
 * round trips, default style handling, and validation of AI-generated categories and children.
 * Dispose removes the folder after each test.
 */
using ImageSystem.Services.Transformations;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ImageSystem.Tests;

public sealed class TransformationCatalogStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder name and
    /// database file.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "catalog-" + Guid.NewGuid().ToString("N"));

    private string DatabasePath => Path.Combine(_folder, "transformations.sqlite");

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// No store is shared between calls. Each call opens the file again, and this is how the tests
    /// check what persisted.
    /// </summary>
    private TransformationCatalogStore Open() => new(DatabasePath);

    /// <summary>
    /// Builds a generated child with the given number of prompts named after the child. For
    /// example, Child("X", id) yields prompts "X prompt 1" to "X prompt 3".
    /// </summary>
    private static GeneratedTransformationChildCategory Child(string name, Guid styleId, int prompts = 3) =>
        new(name, name + " situation", styleId, Enumerable.Range(1, prompts)
            .Select(i => new GeneratedTransformationPrompt($"{name} prompt {i}", "Scene", "Keep the person.", "Edit"))
            .ToArray());

    [Fact]
    public void FirstOpenSeedsOnceAndReopenAddsNothing()
    {
        var store = Open();
        var categories = store.GetCategories();
        // A new database is seeded with 7 categories, each with 5 children, each child with 3
        // prompts, giving 105 prompts in all.
        Assert.Equal(7, categories.Count);
        Assert.All(categories, category => Assert.Equal(5, store.GetChildren(category.Id).Count));
        // Exactly one of the 4 seeded styles is the default, and every seeded child points at it.
        var defaultStyle = Assert.Single(store.GetStyles(), style => style.IsDefault);
        Assert.Equal(4, store.GetStyles().Count);
        Assert.All(store.GetAllChildren(), child => Assert.Equal(defaultStyle.Id, child.DefaultStyleId));
        Assert.Equal(10, store.GetClothingStyles().Count);
        Assert.Equal(6, store.GetClothingQualities().Count);
        Assert.Equal(7 * 5 * 3, store.GetAllPrompts().Count);

        // Reopening the same file must not seed again, so every count stays the same.
        var reopened = Open();
        Assert.Equal(7, reopened.GetCategories().Count);
        Assert.Equal(35, reopened.GetAllChildren().Count);
        Assert.Equal(105, reopened.GetAllPrompts().Count);
        Assert.Equal(4, reopened.GetStyles().Count);
        Assert.Equal(10, reopened.GetClothingStyles().Count);

        // Rolling the schema back to its first migration and up again gives a catalog that opens.
        using (var db = new TransformationCatalogDbContext(new DbContextOptionsBuilder<TransformationCatalogDbContext>().UseSqlite($"Data Source={DatabasePath}").Options))
        {
            // Migrating to a named target rolls the schema back to that migration. The call with
            // no argument then brings it up to the latest one again.
            var migrator = db.GetService<IMigrator>();
            // EF Core takes a migration's name from its id past a 14-digit stamp; these stamps have 12 digits.
            migrator.Migrate("itialTransformationCatalog");
            migrator.Migrate();
        }
        // After that round trip, the store still opens on the file and finds all 35 seeded
        // children.
        Assert.Equal(35, Open().GetAllChildren().Count);
    }

    [Fact]
    public void LegacyDatabaseIsAdoptedAndCompleted()
    {
        // The database is built by hand with only the four older tables, upper-case text GUID ids,
        // one category and one child named General. There is no migrations history table.
        Directory.CreateDirectory(_folder);
        var categoryId = Guid.NewGuid().ToString().ToUpperInvariant();
        using (var connection = new SqliteConnection($"Data Source={DatabasePath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText =
                "CREATE TABLE TransformationCategories (Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Description TEXT NOT NULL, SortOrder INTEGER NOT NULL);" +
                "CREATE TABLE TransformationChildCategories (Id TEXT PRIMARY KEY, CategoryId TEXT NOT NULL REFERENCES TransformationCategories(Id) ON DELETE CASCADE, Name TEXT NOT NULL, Description TEXT NOT NULL, SortOrder INTEGER NOT NULL);" +
                "CREATE TABLE ImageTransformationPrompts (Id TEXT PRIMARY KEY, ChildCategoryId TEXT NOT NULL REFERENCES TransformationChildCategories(Id) ON DELETE CASCADE, Name TEXT NOT NULL, Description TEXT NOT NULL, SystemInstructions TEXT NOT NULL, EditablePrompt TEXT NOT NULL, SortOrder INTEGER NOT NULL);" +
                "CREATE TABLE ImageTransformationStyles (Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Description TEXT NOT NULL, Definition TEXT NOT NULL, IsDefault INTEGER NOT NULL, SortOrder INTEGER NOT NULL);" +
                $"INSERT INTO TransformationCategories VALUES ('{categoryId}', 'D&D', 'Fantasy', 0);" +
                $"INSERT INTO TransformationChildCategories VALUES ('{Guid.NewGuid().ToString().ToUpperInvariant()}', '{categoryId}', 'General', '', 0);";
            command.ExecuteNonQuery();
        }

        // Opening this file has to bring the older schema under the store and fill in what is
        // missing.
        var store = Open();

        // The existing category is kept as the only category. Its children are filled out to five,
        // including a seeded "Frontier tavern", with 3 prompts each, for 15 prompts.
        var category = Assert.Single(store.GetCategories());
        var children = store.GetChildren(category.Id);
        Assert.Equal(5, children.Count);
        Assert.Contains(children, child => child.Name == "Frontier tavern");
        // Styles and clothing styles, which the older database had none of, are seeded in full.
        Assert.Equal(4, store.GetStyles().Count);
        Assert.Equal(10, store.GetClothingStyles().Count);
        Assert.Equal(15, store.GetAllPrompts().Count);
    }

    [Fact]
    public void NamesAreUniqueIgnoringCase()
    {
        var store = Open();
        // A null id means create. The child and prompt are then attached through the ids just
        // returned.
        var category = store.SaveCategory(null, "Pirates", "High seas", 10);
        var child = store.SaveChild(null, category.Id, "Harbor", "Docks", 0);
        store.SavePrompt(null, child.Id, "Boarding", "Scene", "Keep the person.", "Edit", 0);

        // A child saved without a style gets the current default style.
        Assert.Equal(store.GetStyles().Single(style => style.IsDefault).Id, child.DefaultStyleId);
        var comic = store.GetStyles().Single(style => style.Name == "Comic");
        store.SaveChild(child.Id, category.Id, "Harbor", "Docks", 0, comic.Id);
        // Saving again without a style argument keeps the Comic style set before; it is not reset
        // to the default.
        Assert.Equal(comic.Id, store.SaveChild(child.Id, category.Id, "Harbor", "Quays", 0).DefaultStyleId);
        // Uniqueness ignores case at each level: a category name, a child name within its
        // category, and a prompt name within its child.
        Assert.Throws<DbUpdateException>(() => store.SaveCategory(null, "PIRATES", "Again", 11));
        Assert.Throws<DbUpdateException>(() => store.SaveChild(null, category.Id, "harbor", "Again", 1));
        Assert.Throws<DbUpdateException>(() => store.SavePrompt(null, child.Id, "BOARDING", "Again", "x", "y", 1));
        // The rejected saves left no duplicate row behind.
        Assert.Single(store.GetCategories(), item => item.Name.Equals("pirates", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void DeletedCategoryIsRestoredWithChildrenAndPrompts()
    {
        var store = Open();
        var category = store.GetCategories().First();
        var childIds = store.GetChildren(category.Id).Select(child => child.Id).ToArray();
        var promptCount = store.GetAllPrompts().Count;

        // The returned value holds the category together with its children and prompts, so a later
        // restore can put back all three levels.
        var deleted = store.DeleteCategoryForUndo(category.Id);

        Assert.Equal(5, deleted.Children.Count);
        Assert.Equal(15, deleted.Prompts.Count);
        Assert.DoesNotContain(store.GetCategories(), item => item.Id == category.Id);
        Assert.DoesNotContain(store.GetAllChildren(), child => childIds.Contains(child.Id));
        Assert.Equal(promptCount - 15, store.GetAllPrompts().Count);

        store.RestoreCategory(deleted);

        // The category is compared with ==, so the restored category must match the one read
        // before deletion.
        Assert.Contains(store.GetCategories(), item => item == category);
        Assert.Equal(childIds.OrderBy(id => id), store.GetChildren(category.Id).Select(child => child.Id).OrderBy(id => id));
        Assert.Equal(promptCount, store.GetAllPrompts().Count);
        // Restoring the same deleted value a second time throws, because the rows already exist
        // again.
        Assert.Throws<InvalidOperationException>(() => store.RestoreCategory(deleted));
    }

    [Fact]
    public void ImageStylesKeepOneDefaultAndDeletionRepointsChildren()
    {
        var store = Open();
        var oldDefault = store.GetStyles().Single(style => style.IsDefault);
        // Saving a style as default removes the default flag from the old default, so exactly one
        // default remains.
        var added = store.SaveStyle(null, "Sketch", "Pencil", "Pencil sketch.", true, 9);
        Assert.Equal(added.Id, Assert.Single(store.GetStyles(), style => style.IsDefault).Id);

        // The old default is no longer default when it is deleted. Every child that pointed at it,
        // 35 here, is moved to the current default, and the old pointers are kept in
        // ChildDefaultStyles.
        var deleted = store.DeleteStyleForUndo(oldDefault.Id);

        Assert.Equal(35, deleted.ChildDefaultStyles.Count);
        Assert.All(store.GetAllChildren(), child => Assert.Equal(added.Id, child.DefaultStyleId));
        Assert.Single(store.GetStyles(), style => style.IsDefault);

        // Restoring puts back each child's previous style from ChildDefaultStyles.
        store.RestoreStyle(deleted);
        Assert.All(store.GetAllChildren(), child => Assert.Equal(oldDefault.Id, child.DefaultStyleId));

        // Deleting and restoring the current default leaves it as the default.
        store.RestoreStyle(store.DeleteStyleForUndo(added.Id));
        Assert.Equal(added.Id, Assert.Single(store.GetStyles(), style => style.IsDefault).Id);
    }

    [Fact]
    public void LastImageStyleCannotBeDeleted()
    {
        var store = Open();
        var styles = store.GetStyles();
        // All styles but the first are deleted, whichever of them was the default.
        foreach (var style in styles.Skip(1))
        {
            store.DeleteStyle(style.Id);
        }

        // Deleting the only remaining style is refused, and that style is then the default.
        Assert.Throws<InvalidOperationException>(() => store.DeleteStyle(styles[0].Id));
        Assert.True(Assert.Single(store.GetStyles()).IsDefault);
    }

    [Fact]
    public void ClothingStylesAndQualitiesSaveDeleteAndRestore()
    {
        var store = Open();
        // Names are trimmed when saved, so " Robes " is stored as "Robes".
        var style = store.SaveClothingStyle(null, " Robes ", "Long", "Flowing robes.", 20);
        var quality = store.SaveClothingQuality(null, "Tattered", "Torn", "Torn fabric.", 20);
        Assert.Equal("Robes", style.Name);

        store.DeleteClothingStyle(style.Id);
        store.DeleteClothingQuality(quality.Id);
        Assert.DoesNotContain(store.GetClothingStyles(), item => item.Id == style.Id);
        Assert.DoesNotContain(store.GetClothingQualities(), item => item.Id == quality.Id);

        // Restore takes the same value that was saved, and Contains compares it with what is read
        // back after the restore.
        store.RestoreClothingStyle(style);
        store.RestoreClothingQuality(quality);
        Assert.Contains(style, store.GetClothingStyles());
        Assert.Contains(quality, store.GetClothingQualities());
    }

    [Fact]
    public void MandatoryInstructionsAreEnforcedOnce()
    {
        var store = Open();
        var child = store.GetAllChildren().First();
        // The mandatory instructions are appended after the given text with a space between,
        // giving "Keep the hat. " followed by MandatoryInstructions.
        var saved = store.SavePrompt(null, child.Id, "Custom", "Scene", "Keep the hat.", "Edit", 9);

        Assert.StartsWith("Keep the hat. ", saved.SystemInstructions);
        Assert.EndsWith(TransformationPromptDefaults.MandatoryInstructions, saved.SystemInstructions);
        // Saving text that already ends with the mandatory instructions does not append them a
        // second time.
        var again = store.SavePrompt(saved.Id, child.Id, "Custom", "Scene", saved.SystemInstructions, "Edit", 9);
        Assert.Equal(saved.SystemInstructions, again.SystemInstructions);
    }

    [Fact]
    public void GeneratedCategoriesAndChildrenAreValidatedBeforeTheyAreAdded()
    {
        var store = Open();
        var styleId = store.GetStyles()[0].Id;
        // Builds a generated category whose children each carry three prompts. The children
        // argument sets how many children it has.
        GeneratedTransformationCategory Category(string name, int children = 3) =>
            new(name, name + " world", Enumerable.Range(1, children).Select(i => Child($"{name} {i}", styleId)).ToArray());

        // A batch of two categories is rejected, a batch containing a category named steampunk is
        // rejected, and a category with six children is rejected.
        Assert.Throws<InvalidDataException>(() => store.AddGeneratedCategories([Category("A"), Category("B")]));
        Assert.Throws<InvalidDataException>(() => store.AddGeneratedCategories([Category("A"), Category("B"), Category("steampunk")]));
        Assert.Throws<InvalidDataException>(() => store.AddGeneratedCategories([Category("A"), Category("B"), Category("C", 6)]));
        var badPrompts = new GeneratedTransformationCategory("C", "C world", [Child("C1", styleId), Child("C2", styleId), Child("C3", styleId, 2)]);
        // One child with two prompts instead of three makes the whole batch invalid.
        Assert.Throws<InvalidDataException>(() => store.AddGeneratedCategories([Category("A"), Category("B"), badPrompts]));
        // Every rejected batch left the catalog at its 7 seeded categories, so validation runs
        // before anything is written.
        Assert.Equal(7, store.GetCategories().Count);

        var added = store.AddGeneratedCategories([Category("A"), Category("B"), Category("C")]);
        Assert.Equal(3, added.Count);
        Assert.Equal(3, store.GetChildren(added[0].Id).Count);
        var prompt = store.GetPrompts(store.GetChildren(added[0].Id)[0].Id)[0];
        // Generated prompts receive the mandatory instructions just as prompts saved by hand do.
        Assert.Contains(TransformationPromptDefaults.MandatoryInstructions, prompt.SystemInstructions);

        var existing = store.GetChildren(added[0].Id)[0];
        // A child whose name matches an existing child, ignoring case, fails validation with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => store.AddGeneratedChildren(added[0].Id,
            [Child(existing.Name.ToUpperInvariant(), styleId), Child("X", styleId), Child("Y", styleId)]));
        // An unknown style id fails with InvalidOperationException instead of
        // InvalidDataException.
        Assert.Throws<InvalidOperationException>(() => store.AddGeneratedChildren(added[0].Id,
            [Child("X", Guid.NewGuid()), Child("Y", styleId), Child("Z", styleId)]));
        Assert.Equal(3, store.AddGeneratedChildren(added[0].Id,
            [Child("X", styleId), Child("Y", styleId), Child("Z", styleId)]).Count);
        // The 3 new children are added beside the 3 existing ones, giving 6.
        Assert.Equal(6, store.GetChildren(added[0].Id).Count);
    }
}
