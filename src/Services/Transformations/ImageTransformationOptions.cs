/*
 * Immutable record grouping an image style, a clothing style and quality, and two boolean flags.
 */
namespace ImageSystem.Services.Transformations;

public sealed record ImageTransformationOptions(
    ImageTransformationStyle ImageStyle,
    ClothingStyle ClothingStyle,
    ClothingQuality ClothingQuality,
    bool RippedClothes,
    bool Barefoot);
