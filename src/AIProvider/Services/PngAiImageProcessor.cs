/*
 * Decodes an image with System.Drawing, scales it so its longer side is at most 1536 pixels with
 * the aspect ratio kept, and re-encodes it as PNG. Smaller images are redrawn at their own size
 * rather than enlarged.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace ImageSystem.AIProvider.Services;

public sealed class PngAiImageProcessor : IAiImageProcessor
{
    private const int MaximumDimension = 1536;

    public byte[] ResizeToMaximumDimensionPng(byte[] imageBytes)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        if (imageBytes.Length == 0)
        {
            throw new ArgumentException("The image cannot be empty.", nameof(imageBytes));
        }

        using var source = new MemoryStream(imageBytes, writable: false);
        // validateImageData makes the decoder check the data now, so undecodable bytes fail at
        // this call.
        using var image = Image.FromStream(source, useEmbeddedColorManagement: true, validateImageData: true);
        // For example, 3072×2048 gives a scale of 0.5 and an output of 1536×1024, while 800×600
        // gives Min(1, 1.92) = 1 and stays the same size.
        var scale = Math.Min(1d, MaximumDimension / (double)Math.Max(image.Width, image.Height));
        var width = Math.Max(1, (int)Math.Round(image.Width * scale));
        // Max(1, …) stops a thin side from rounding to zero; for example, 10000×2 scales the
        // height to 0.307, which is kept at 1.
        var height = Math.Max(1, (int)Math.Round(image.Height * scale));

        using var resized = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(resized))
        {
            // SourceCopy writes the source pixels, alpha included, instead of blending them onto
            // the blank bitmap.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.DrawImage(image, new Rectangle(0, 0, width, height));
        }
        using var output = new MemoryStream();
        resized.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}
