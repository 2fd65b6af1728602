namespace ImageSystem.Services.Admin.Core.Models;

/// <summary>One saved AI analysis report, stored in the admin database's AnalysisHistory table.</summary>
public sealed class AiAnalysisHistory
{
    /// <summary>
    /// Each new instance gets a fresh Id. When a row is loaded, its stored Id replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The module that produced the report (at most 120 characters).</summary>
    public string SourceModule { get; set; } = string.Empty;

    /// <summary>The report title (at most 300 characters).</summary>
    public string Title { get; set; } = string.Empty;

    public string Markdown { get; set; } = string.Empty;

    /// <summary>When the report was created; stored as an INTEGER.</summary>
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
