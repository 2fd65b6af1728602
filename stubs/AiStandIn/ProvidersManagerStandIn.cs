// Stand-in for the Providers manager, the separate host program that fills the shared AI provider vault.
// It does that part only: writes a provider inventory (endpoint, one named key, model ids), imports it through
// ImageSystem's own AiProviderVaultService.Import, and points the provider's model list at the same endpoint.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ImageSystem.AIProvider.Services;

namespace ImageSystem.StandIns;

public static class ProvidersManagerStandIn
{
    public static void Configure(AiProviderVaultService vault, string provider, string endpoint, string keyName, string keyValue, IEnumerable<string> models)
    {
        var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(keyValue), null, DataProtectionScope.CurrentUser);
        var inventory = new
        {
            providers = new[]
            {
                new
                {
                    name = provider,
                    endpointUrl = endpoint,
                    models = models.ToArray(),
                    keys = new[] { new { name = keyName, encryptedValue = "dpapi-currentuser:" + Convert.ToBase64String(encrypted) } }
                }
            }
        };
        var path = Path.Combine(Path.GetTempPath(), $"provider-inventory-{Guid.NewGuid():N}.json");
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(inventory));
            vault.Import(path);
        }
        finally { File.Delete(path); }

        var document = vault.LoadDocument();
        foreach (var entry in document.Providers.Where(item => item.Endpoint == endpoint))
            entry.ModelsEndpoint = endpoint.TrimEnd('/') + "/models";
        vault.SaveDocument(document);
    }
}
