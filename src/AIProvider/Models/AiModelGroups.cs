/*
 * Reduces a capability flag set to one group, tests whether flags belong to a group, and turns a
 * provider id string into a runtime provider key.
 */
namespace ImageSystem.AIProvider.Models;

public static class AiModelGroups
{
    /// <summary>
    /// Precedence is image generation, then image input, then text. For example,
    /// MultimodalGeneration (value 5) has both ImageInput and TextGeneration and lands in
    /// ImageInput.
    /// </summary>
    public static AiModelGroup GetGroup(AiModelCapability capabilities) =>
        capabilities.HasFlag(AiModelCapability.ImageGeneration)
            ? AiModelGroup.ImageGeneration
            : capabilities.HasFlag(AiModelCapability.ImageInput)
                ? AiModelGroup.ImageInput
                : capabilities.HasFlag(AiModelCapability.TextGeneration)
                    ? AiModelGroup.TextGeneration
                    : AiModelGroup.Other;

    /// <summary>
    /// Unlike GetGroup, a model can match several groups here. Other, and any undefined group
    /// value, match only an empty set: HasFlag(None) is true for every value, hence the equality
    /// test.
    /// </summary>
    public static bool MatchesGroup(AiModelCapability capabilities, AiModelGroup group) =>
        group switch
        {
            AiModelGroup.TextGeneration => capabilities.HasFlag(AiModelCapability.TextGeneration),
            AiModelGroup.ImageInput => capabilities.HasFlag(AiModelCapability.ImageInput),
            AiModelGroup.ImageGeneration => capabilities.HasFlag(AiModelCapability.ImageGeneration),
            _ => capabilities == AiModelCapability.None
        };

    /// <summary>
    /// Two alias names are matched without regard to case before enum parsing. IsDefined rejects
    /// numeric strings such as "42", which TryParse accepts.
    /// </summary>
    public static bool TryResolveRuntimeProvider(string providerId, out AiProviderKey provider)
    {
        if (string.Equals(providerId, "ChatGPT", StringComparison.OrdinalIgnoreCase))
        {
            provider = AiProviderKey.OpenAI;
            return true;
        }
        if (string.Equals(providerId, "Imagen", StringComparison.OrdinalIgnoreCase))
        {
            provider = AiProviderKey.Gemini;
            return true;
        }
        return Enum.TryParse(providerId, ignoreCase: true, out provider) &&
               Enum.IsDefined(provider);
    }
}
