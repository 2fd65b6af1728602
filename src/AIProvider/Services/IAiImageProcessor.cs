/*
 * Contract taking image bytes and returning resized PNG bytes.
 */
namespace ImageSystem.AIProvider.Services;

public interface IAiImageProcessor
{
    byte[] ResizeToMaximumDimensionPng(byte[] imageBytes);
}
