namespace ImageSystem.Services.Admin.Core.Models;

/// <summary>A domain held in the TransIP account.</summary>
public sealed record TransIpDomain(string Name);

/// <summary>One DNS entry of a TransIP domain.</summary>
public sealed record TransIpDnsRecord(string Name, int Expire, string Type, string Content);
