/*
 * Pairs a step's name and purpose with async work that runs against an AiTaskContext.
 */
namespace ImageSystem.Services.TaskProcessing;

public sealed record AiTaskPlanStep(
    string Name,
    string Purpose,
    Func<AiTaskContext, Task> Work);
