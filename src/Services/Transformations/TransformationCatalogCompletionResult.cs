namespace ImageSystem.Services.Transformations;

/// <summary>
/// Reports the outcome returned when one or more transformation catalog
/// repairs have been queued for background execution.
/// </summary>
/// <param name="IssueCount">The number of repairs found: prompt instructions enforced plus AI repairs.</param>
/// <param name="QueuedTaskCount">The number of AI repair tasks planned by the operation.</param>
/// <param name="PlanSummary">A concise human-readable repair plan summary.</param>
public sealed record TransformationCatalogCompletionResult(
    int IssueCount,
    int QueuedTaskCount,
    string PlanSummary);
