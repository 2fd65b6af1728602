/*
 * Domain and DNS contract: list domains, read and save a domain's DNS records, and discover and
 * run generic service operations.
 */
using ImageSystem.Services.Admin.Core.Models;

namespace ImageSystem.Services.Admin.Core.Contracts;

public interface ITransIpService
{
    Task<IReadOnlyList<TransIpDomain>> ListDomainsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TransIpDnsRecord>> GetDnsRecordsAsync(string domain, CancellationToken cancellationToken = default);
    Task SaveDnsRecordsAsync(string domain, IReadOnlyCollection<TransIpDnsRecord> records, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<TransIpApiOperation>> ListServiceOperationsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A generic operation receives path identifiers, query parameters and JSON body fields as
    /// separate maps, and returns a response object.
    /// </summary>
    Task<TransIpApiResponse> ExecuteResourceOperationAsync(TransIpApiOperation operation, IReadOnlyDictionary<string, string> pathIdentifiers, IReadOnlyDictionary<string, string> queryParameters, IReadOnlyDictionary<string, System.Text.Json.JsonElement> fields, CancellationToken cancellationToken = default);
}
