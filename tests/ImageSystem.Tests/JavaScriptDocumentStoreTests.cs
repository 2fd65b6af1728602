/*
 * Tests the script store built on Entity Framework Core over a SQLite file: creating and updating
 * documents, listing them by name after reopening the database, and rejecting a duplicate name or
 * an unknown id. Each test points the store at a file in a uniquely named temporary folder that
 * Dispose deletes.
 */
using ImageSystem.Services.JavaScript;
using Microsoft.EntityFrameworkCore;

namespace ImageSystem.Tests;

public sealed class JavaScriptDocumentStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "scripts-" + Guid.NewGuid().ToString("N"));

    private string DatabasePath => Path.Combine(_folder, "documents.sqlite");

    public void Dispose()
    {
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task SavedDocumentsAreListedByNameAndKeptOnReopen()
    {
        var store = new JavaScriptDocumentStore(DatabasePath);
        // A null id creates a new document. The name " beta " is expected to come back trimmed as
        // "beta".
        var beta = await store.SaveAsync(null, " beta ", "let b = 2;");
        await store.SaveAsync(null, "Alpha", "let a = 1;");
        // Passing an existing id updates that document in place, keeping its id while changing its
        // name and source.
        var updated = await store.SaveAsync(beta.Id, "Beta", "let b = 3;");

        Assert.Equal(beta.Id, updated.Id);
        Assert.Equal("beta", beta.Name);
        var reopened = new JavaScriptDocumentStore(DatabasePath);
        var documents = await reopened.GetDocumentsAsync();
        // A second store on the same file sees both documents, listed in name order.
        Assert.Equal(["Alpha", "Beta"], documents.Select(item => item.Name).ToArray());
        Assert.Equal("let b = 3;", documents[1].Source);
    }

    [Fact]
    public async Task DuplicateNamesAndUnknownIdsAreRejected()
    {
        var store = new JavaScriptDocumentStore(DatabasePath);
        await store.SaveAsync(null, "Script", "1;");

        // "SCRIPT" collides with "Script", so name uniqueness is expected to ignore case, and the
        // database reports the clash as DbUpdateException.
        await Assert.ThrowsAsync<DbUpdateException>(() => store.SaveAsync(null, "SCRIPT", "2;"));
        // An id that matches no document raises KeyNotFoundException instead of inserting a new
        // row.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => store.SaveAsync(Guid.NewGuid(), "Other", "3;"));
        Assert.Single(await store.GetDocumentsAsync());
    }
}
