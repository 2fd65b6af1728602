namespace ImageSystem.Document.FileBrowser
{
    /// <summary>A filename-cleanup rule.</summary>
    /// <param name="Name">User-facing rule name.</param>
    /// <param name="Pattern">The pattern the rule matches.</param>
    /// <param name="Enabled">Whether the rule is applied; defaults to enabled.</param>
    public sealed record FileCleanupRule(string Name, string Pattern, bool Enabled = true);
}
