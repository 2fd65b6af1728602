/*
 * Bit flags for what a model can do, and coarse groups for sorting models.
 */
namespace ImageSystem.AIProvider.Models;

[Flags]
public enum AiModelCapability
{
    None = 0,
    TextGeneration = 1 << 0,
    ImageGeneration = 1 << 1,
    ImageInput = 1 << 2,
    /// <summary>
    /// Alias sharing ImageInput's bit, value 4.
    /// </summary>
    ImageAnalysis = ImageInput,
    MultimodalGeneration = TextGeneration | ImageInput
}

public enum AiModelGroup
{
    TextGeneration,
    ImageInput,
    ImageGeneration,
    Other
}
