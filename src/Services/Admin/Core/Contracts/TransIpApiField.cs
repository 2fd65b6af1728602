namespace ImageSystem.Services.Admin.Core.Contracts;

/// <summary>A query parameter or request field of a TransIP API operation.</summary>
public sealed record TransIpApiField(string Name, string Type, bool Required);
