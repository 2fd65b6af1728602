/*
 * Provider feature flags, combinable with bitwise OR into one value.
 */
using System;

namespace ImageSystem.AIProvider.Providers;

[Flags]
public enum AiProviderCapabilities
{
    None = 0,
    TextGeneration = 1 << 0,
    ImageGeneration = 1 << 1,
    ImageAnalysis = 1 << 2
}
