/*
 * Loads and saves the whole provider settings object at once.
 */
namespace ImageSystem.AIProvider.Services;

public interface IAiProviderSettingsStore
{
    IAiProviderSettings Load();
    void Save(IAiProviderSettings settings);
}
