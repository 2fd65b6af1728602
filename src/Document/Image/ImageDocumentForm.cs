/*
 * Shows one image file in a tabbed document with three tabs: a zoomable, pannable canvas, a
 * read-only properties and EXIF text box, and an image-transformation page. When the form is first
 * shown, a background-queue task reads the bytes, decodes them into a GDI+ Bitmap, builds the
 * metadata text and hands both to the UI thread. WebP goes through Skia and is re-encoded as PNG,
 * SVG is rasterized by Skia, and other formats are decoded by GDI+. One lifetime token, cancelled
 * when the form closes, stops pending loads, and the closing handler also releases the displayed
 * image. Transformation requests pass the same byte source to the runner or to a separate
 * transformation document and open the generated output.
 */
using ImageSystem.Document.Common;
using ImageSystem.Document.Transformations;
using ImageSystem.Services.TaskProcessing;
using ImageSystem.Services.Transformations;
using Serilog;
using Svg.Skia;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using SkiaSharp;
namespace ImageSystem.Document.Image;

public sealed class ImageDocumentForm : SharedFileDocumentForm
{
    /// <summary>
    /// Zooming and panning live in this canvas; the form only sets its image and calls fit or zoom.
    /// </summary>
    private readonly ImageCanvas _canvas = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Starts with file properties from CreateImageProperties; the load task later appends the
    /// decoded dimensions and EXIF text.
    /// </summary>
    private readonly RichTextBox _imageProperties = new() { Multiline = true, ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Both, DetectUrls = false, WordWrap = false, Dock = DockStyle.Fill };
    private readonly ToolStripStatusLabel _status = new();

    private readonly BackgroundTaskQueue _taskQueue;
    private readonly TransformationCatalogStore _transformationStore;
    private readonly ImageTransformationRunner _transformationRunner;
    private readonly Func<string> _outputFolder;
    private readonly Action<string> _openGeneratedImage;
    private readonly Action<ImageTransformationDocumentRequest> _openTransformation;
    private readonly Action<Exception, string, Func<Task>> _reportTransformationException;
    /// <summary>
    /// When null, image bytes are read from FilePath; otherwise this delegate supplies them and the
    /// image counts as remote.
    /// </summary>
    private readonly Func<CancellationToken, Task<byte[]>>? _loadImageBytes;
    private readonly string _displayName;
    private readonly string _imageExtension;
    /// <summary>
    /// Cancelled and disposed in the FormClosed handler; the load task is queued with its token so
    /// closing the form abandons a pending load.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _lifetimeToken;
    private readonly ImageTransformationOptions _initialOptions;
    private readonly Action<ImageTransformationOptions> _optionsChanged;
    /// <summary>
    /// Owned by the form once the load task hands it over; disposed when the form closes.
    /// </summary>
    private System.Drawing.Image? _image;

    public ImageDocumentForm(string filePath, BackgroundTaskQueue taskQueue, Action<Exception, string> reportFailure,
        TransformationCatalogStore transformationStore, ImageTransformationRunner transformationRunner, Func<string> outputFolder,
        Action<string> openGeneratedImage, Action<ImageTransformationDocumentRequest> openTransformation,
        Action<Exception, string, Func<Task>?> reportTransformationException, ImageTransformationOptions? initialOptions,
        Action<ImageTransformationOptions> optionsChanged)
        : base(filePath, taskQueue, reportFailure)
    {
        _taskQueue = taskQueue;
        _transformationStore = transformationStore ?? throw new ArgumentNullException(nameof(transformationStore));
        _transformationRunner = transformationRunner ?? throw new ArgumentNullException(nameof(transformationRunner));
        _outputFolder = outputFolder ?? throw new ArgumentNullException(nameof(outputFolder));
        _openGeneratedImage = openGeneratedImage ?? throw new ArgumentNullException(nameof(openGeneratedImage));
        _openTransformation = openTransformation ?? throw new ArgumentNullException(nameof(openTransformation));
        _reportTransformationException = reportTransformationException ?? throw new ArgumentNullException(nameof(reportTransformationException));
        // Passed unchanged to the transformations page as its starting options.
        _initialOptions = initialOptions!;
        _optionsChanged = optionsChanged ?? throw new ArgumentNullException(nameof(optionsChanged));
        _displayName = Path.GetFileName(FilePath);
        _imageExtension = Path.GetExtension(FilePath);
        _lifetimeToken = _lifetime.Token;
        // Must run after every field above is set, because the tab pages capture the store,
        // callbacks and options.
        InitializeViewer();
    }

    /// <summary>Writes a decoded image to <paramref name="path"/> in the format its extension names.</summary>
    internal static Task SaveDecodedImageFromBytesAsync(string path, string extension, System.Drawing.Image image)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(image);
        ImageFormat format = extension.ToLowerInvariant() switch
        {
            ".png" => ImageFormat.Png,
            ".jpg" or ".jpeg" => ImageFormat.Jpeg,
            ".bmp" => ImageFormat.Bmp,
            ".gif" => ImageFormat.Gif,
            ".tif" or ".tiff" => ImageFormat.Tiff,
            _ => throw new NotSupportedException($"Saving {extension} images is not supported.")
        };
        // The save runs on the thread pool, so the caller must keep the image alive until the
        // returned task completes.
        return Task.Run(() => image.Save(path, format));
    }

    private void InitializeViewer()
    {
        var tabs = CreateTabs();
        var imageTab = new TabPage("Image");
        var imageToolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        imageToolbar.Items.Add(new ToolStripButton("Fit", null, (_, _) => FitImage()));
        // Each click multiplies or divides the zoom by 1.2, anchored at the cursor in canvas
        // coordinates; SetZoom clamps the result to 0.05–16.
        imageToolbar.Items.Add(new ToolStripButton("Zoom in", null, (_, _) => _canvas.SetZoom(_canvas.Zoom * 1.2f, _canvas.PointToClient(Cursor.Position))));
        imageToolbar.Items.Add(new ToolStripButton("Zoom out", null, (_, _) => _canvas.SetZoom(_canvas.Zoom / 1.2f, _canvas.PointToClient(Cursor.Position))));
        imageTab.Controls.Add(_canvas);
        imageTab.Controls.Add(imageToolbar);
        tabs.TabPages.Add(imageTab);
        var propertiesTab = new TabPage("Properties & EXIF");
        propertiesTab.Controls.Add(CreateImageProperties());
        tabs.TabPages.Add(propertiesTab);
        var imageTransformationsTab = new TabPage("Transformations");
        imageTransformationsTab.Controls.Add(new ImageTransformationsPage(_transformationStore, _reportTransformationException,
            ApplyTransformationAsync,
            (prompt, options) => _openTransformation(CreateTransformationRequest(prompt, options)),
            _initialOptions,
            _optionsChanged) { Dock = DockStyle.Fill });
        tabs.TabPages.Add(imageTransformationsTab);
        Controls.Add(tabs);
        var strip = new StatusStrip();
        strip.Items.Add(_status);
        Controls.Add(strip);
        // Gives the canvas focus on hover so wheel events reach it without a click.
        _canvas.MouseEnter += (_, _) => _canvas.Focus();
        // Loading starts only after the form is first shown, so the canvas already has its final
        // size when FitToView runs.
        Shown += async (_, _) => await LoadImageAsync();
        FormClosed += (_, _) =>
        {
            // Order matters: cancel pending work first, then clear the canvas so no paint touches
            // the image, then dispose it.
            _lifetime.Cancel();
            _lifetime.Dispose();
            _canvas.SetImage(null);
            _image?.Dispose();
        };
    }

    /// <summary>
    /// The byte loader is deferred behind a token-taking delegate, so nothing is read until the
    /// transformation document runs the request.
    /// </summary>
    private ImageTransformationDocumentRequest CreateTransformationRequest(ImageTransformationPrompt prompt, ImageTransformationOptions options)
        => new(_displayName, _imageExtension, async token => _loadImageBytes is null ? await File.ReadAllBytesAsync(FilePath, token) : await _loadImageBytes(token), prompt, options);

    private async Task ApplyTransformationAsync(ImageTransformationPrompt prompt, ImageTransformationOptions options)
    {
        try
        {
            // The output folder is read when the transformation starts, so it uses the current
            // setting at that moment.
            string output = await _transformationRunner.GenerateAsync(
                _displayName,
                _imageExtension,
                async token => _loadImageBytes is null ? await File.ReadAllBytesAsync(FilePath, token) : await _loadImageBytes(token),
                prompt,
                options,
                _outputFolder());
            // The form may have closed while generation was awaited, so the status is updated only
            // if it still exists; the generated image is opened either way.
            if (!IsDisposed) _status.Text = $"Generated image saved to {output}";
            _openGeneratedImage(output);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is absorbed here; any other exception propagates to the
            // transformations page that started the call.
            if (!IsDisposed)
                _status.Text = "Transformation cancelled from the Tasks document.";
        }
    }

    private async Task LoadImageAsync()
    {
        try
        {
            await _taskQueue.EnqueueAsync("Open image", $"Load and decode image {FilePath}.", async context =>
            {
                var cancellationToken = context.CancellationToken;
                byte[] data = _loadImageBytes is null
                    ? await File.ReadAllBytesAsync(FilePath, cancellationToken)
                    : await _loadImageBytes(cancellationToken);
                // Decoding runs on the queue's worker, not the UI thread; a decode failure
                // propagates out of the task before any image exists to release.
                var image = DecodeImage(data, _imageExtension);
                // Records whether ownership of the bitmap passed to the form, so the task knows
                // whether it still has to dispose it.
                bool imageTransferred = false;
                try
                {
                    // A path is passed only for disk files, so the metadata reader can load from
                    // the file itself.
                    string metadata = ReadImageMetadata(data, image, _imageExtension, _loadImageBytes is null ? FilePath : null);
                    await this.InvokeAsync(() =>
                    {
                        // Checked on the UI thread because the form may have closed, or the load
                        // been cancelled, while decoding ran; in that case the image stays with
                        // the task.
                        if (IsDisposed || cancellationToken.IsCancellationRequested) return;
                        _image = image;
                        imageTransferred = true;
                        _canvas.SetImage(image);
                        _canvas.FitToView();
                        _imageProperties.AppendText(metadata);
                        _status.Text = $"{image.Width:N0} × {image.Height:N0} px — wheel zooms; drag pans";
                    }, cancellationToken);
                }
                catch
                {
                    image.Dispose();
                    throw;
                }

                // Covers the early return above: the form never took the bitmap, so it is released
                // here.
                if (!imageTransferred)
                    image.Dispose();
            }, "Document", FilePath, _lifetimeToken);
        }
        catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested)
        {
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Warning(ex, "Access was denied while opening image {ImagePath}", FilePath);
            _status.Text = "Image access was denied. Check the file permissions.";
        }
        catch (Exception ex)
        {
            HandleFailure(ex, "Open image");
        }
    }

    /// <summary>
    /// Returns a Bitmap the caller owns; the extension, compared case-insensitively, decides the
    /// decoder rather than the file contents.
    /// </summary>
    internal static Bitmap DecodeImage(byte[] data, string extension)
    {
        if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
        {
            // Skia decodes the WebP bytes, which are then re-encoded as lossless PNG so the result
            // is a GDI+ Bitmap like every other format.
            using var bitmap = SKBitmap.Decode(data) ?? throw new InvalidDataException("The WebP image could not be decoded.");
            using var image = SKImage.FromBitmap(bitmap);
            using var encoded = image.Encode(SKEncodedImageFormat.Png, 100) ?? throw new InvalidDataException("The decoded WebP image could not be encoded for display.");
            return DecodeRaster(encoded.ToArray());
        }

        return extension.Equals(".svg", StringComparison.OrdinalIgnoreCase)
            ? RenderSvg(data)
            : DecodeRaster(data);
    }

    private static Bitmap DecodeRaster(byte[] data)
    {
        using var stream = new MemoryStream(data);
        // Decoding uses embedded color management and validates the image data; the copy made
        // below no longer needs the stream that is disposed on return.
        using var source = System.Drawing.Image.FromStream(stream, true, true);

        // Convert on the background task so the UI thread never needs to pay
        // for the much slower first draw of the decoded stream-backed image.
        return new Bitmap(source);
    }

    private static Bitmap RenderSvg(byte[] data)
    {
        using var stream = new MemoryStream(data);
        using var svg = new SKSvg();
        // A null picture means the SVG had nothing to draw.
        var picture = svg.Load(stream) ?? throw new InvalidDataException("The SVG image contains no renderable content.");
        var bounds = picture.CullRect;
        // Rejects NaN, infinite, zero or negative bounds before they can size a surface.
        if (float.IsNaN(bounds.Width) || float.IsNaN(bounds.Height) || float.IsInfinity(bounds.Width) ||
            float.IsInfinity(bounds.Height) || bounds.Width <= 0 || bounds.Height <= 0)
            throw new InvalidDataException("The SVG image has invalid or empty dimensions.");

        // Respect explicit SVG dimensions and viewBoxes, but keep a bounded raster surface for very large vector images.
        const int maxDimension = 4096;
        // Shrinks only, never enlarges: an 8192×2048 picture gets scale min(1, 4096/8192) = 0.5
        // and renders at 4096×1024, while a 300×200 picture stays at scale 1.
        float scale = Math.Min(1, maxDimension / Math.Max(bounds.Width, bounds.Height));
        // Ceiling keeps fractional edges, and Math.Max keeps each side at least one pixel.
        int width = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
        int height = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));
        using var surface = SKSurface.Create(new SKImageInfo(width, height))
                            ?? throw new InvalidOperationException("Could not allocate the SVG rendering surface.");
        // A transparent clear keeps areas the SVG does not paint transparent in the PNG.
        surface.Canvas.Clear(SKColors.Transparent);
        // The translation is set before scaling, so the picture's left and top edge land at 0,0:
        // Left·scale − Left·scale = 0.
        surface.Canvas.Translate(-bounds.Left * scale, -bounds.Top * scale);
        surface.Canvas.Scale(scale);
        surface.Canvas.DrawPicture(picture);
        surface.Canvas.Flush();

        using var snapshot = surface.Snapshot();
        using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100)
                        ?? throw new InvalidDataException("Could not encode the rendered SVG image.");
        using var memory = new MemoryStream(encoded.ToArray());
        // The source stream is local to this encoded buffer; materialize a draw-ready
        // bitmap before either disposable stream/image is closed.
        using var source = System.Drawing.Image.FromStream(memory, true, true);
        return new Bitmap(source);
    }

    /// <summary>
    /// SVG and WebP get fixed descriptions built from the decoded bitmap's size, because their EXIF
    /// is not read; all other formats are parsed again from the raw bytes.
    /// </summary>
    private static string ReadImageMetadata(byte[] data, System.Drawing.Image image, string extension, string? path)
    {
        if (extension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            return $"{Environment.NewLine}Dimensions: {image.Width:N0} × {image.Height:N0} pixels{Environment.NewLine}Format: SVG vector image rasterized for interactive viewing.";

        if (extension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            return $"{Environment.NewLine}Dimensions: {image.Width:N0} × {image.Height:N0} pixels{Environment.NewLine}Format: WebP decoded with the native image decoder. EXIF metadata is not exposed by this decoder.";

        return ReadRasterImageMetadata(data, path);
    }

    /// <summary>
    /// Maps EXIF tag ids to readable labels; ids missing here are shown as "EXIF 0x" plus four hex
    /// digits.
    /// </summary>
    private static readonly Dictionary<int, string> ExifNames = new()
    {
        [0x010F] = "Camera make", [0x0110] = "Camera model", [0x0112] = "Orientation", [0x0131] = "Software",
        [0x0132] = "Date/time", [0x8298] = "Copyright", [0x829A] = "Exposure time", [0x829D] = "F-number",
        [0x8827] = "ISO", [0x9003] = "Original date/time", [0x9004] = "Digitized date/time", [0x920A] = "Focal length",
        [0xA002] = "Pixel width", [0xA003] = "Pixel height", [0x9286] = "User comment",
    };

    /// <summary>
    /// Builds the text shown before loading finishes: disk files get FileProperties, remote images
    /// a name, type and source line, and SVG or WebP an extra note about local decoding.
    /// </summary>
    private Control CreateImageProperties()
    {
        _imageProperties.Text = _loadImageBytes is null
            ? FileProperties(FilePath)
            : $"Image: {_displayName}{Environment.NewLine}Type: {_imageExtension}{Environment.NewLine}Source: remotely loaded image";
        if (_imageExtension.Equals(".svg", StringComparison.OrdinalIgnoreCase))
            _imageProperties.AppendText($"{Environment.NewLine}SVG is rendered locally with the native vector renderer.");
        else if (_imageExtension.Equals(".webp", StringComparison.OrdinalIgnoreCase))
            _imageProperties.AppendText($"{Environment.NewLine}WebP is decoded locally with the native image decoder.");
        return _imageProperties;
    }

    /// <summary>
    /// Any read failure of the listed kinds becomes a one-line message, so image loading still
    /// succeeds.
    /// </summary>
    private static string ReadRasterImageMetadata(byte[] data, string? path)
    {
        try
        {
            using var stream = new MemoryStream(data);
            // libgdiplus (Mono) reads a JPEG's EXIF only when it loads the image from a file.
            using var image = path is null ? System.Drawing.Image.FromStream(stream, true, true) : System.Drawing.Image.FromFile(path);
            var builder = new StringBuilder($"{Environment.NewLine}Dimensions: {image.Width:N0} × {image.Height:N0} pixels{Environment.NewLine}Resolution: {image.HorizontalResolution:N2} × {image.VerticalResolution:N2} DPI");
            // Items are listed in ascending tag id order, and null entries are skipped.
            foreach (var item in image.PropertyItems.Where(item => item is not null).OrderBy(item => item.Id))
            {
                // A null value is treated as empty, so the conversions below never see null.
                var value = item!.Value ?? [];
                string text;
                switch (item.Type)
                {
                    // Type 2 is EXIF ASCII text; trailing NUL terminators are stripped.
                    case 2:
                        text = Encoding.UTF8.GetString(value).TrimEnd('\0');
                        break;
                    // Types 3 and 4 are the EXIF short and long integers; only the first value is
                    // shown, and too-short buffers fall through to hex.
                    case 3 when value.Length >= 2:
                        text = BitConverter.ToUInt16(value, 0).ToString(CultureInfo.InvariantCulture);
                        break;
                    case 4 when value.Length >= 4:
                        text = BitConverter.ToUInt32(value, 0).ToString(CultureInfo.InvariantCulture);
                        break;
                    default:
                        // Other types show at most 64 bytes as 128 hex characters, with an
                        // ellipsis when the value is longer.
                        text = Convert.ToHexString(value.AsSpan(0, Math.Min(value.Length, 64))) + (value.Length > 64 ? "…" : string.Empty);
                        break;
                }

                var name = ExifNames.GetValueOrDefault(item.Id, $"EXIF 0x{item.Id:X4}");
                builder.Append($"{Environment.NewLine}{name}: {text}");
            }

            // An image with no property items still gets an explicit "No EXIF metadata" line.
            if (image.PropertyItems.Length == 0)
                builder.Append($"{Environment.NewLine}No EXIF metadata is present.");

            return builder.ToString();
        }
        catch (Exception ex) when (ex is ArgumentException or ExternalException or IOException or OutOfMemoryException)
        {
            Log.Warning(ex, "Unable to read raster image metadata");
            return Environment.NewLine + "Image metadata could not be read: " + ex.Message;
        }
    }

    /// <summary>
    /// Hands the canvas the stored image again before fitting; the status then shows the fitted
    /// zoom, e.g. 0.5 as 50 %.
    /// </summary>
    private void FitImage()
    {
        _canvas.SetImage(_image);
        _canvas.FitToView();
        _status.Text = $"Zoom: {_canvas.Zoom:P0} — wheel zooms; drag pans";
    }

    /// <summary>
    /// Draws one image centred in the client area, scaled by Zoom and offset by _pan; SetZoom,
    /// dragging and fitting change only those two values.
    /// </summary>
    private sealed class ImageCanvas : Control
    {
        private bool _dragging;
        private Point _dragStart;
        private PointF _pan;
        private PointF _panStart;
        private System.Drawing.Image? _sourceImage;
        /// <summary>
        /// While true, every resize refits the image; SetZoom clears it and FitToView sets it
        /// again. Dragging leaves it unchanged.
        /// </summary>
        private bool _fitToView = true;

        public float Zoom { get; private set; } = 1;

        public ImageCanvas()
        {
            // Double buffering plus user painting removes flicker, ResizeRedraw repaints on
            // resize, and the click styles make OnMouseDoubleClick fire.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.UserPaint | ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);
            // The control can take focus, which the form grants on mouse enter so wheel events
            // arrive.
            TabStop = true;
        }

        /// <summary>
        /// The canvas only references the image and never disposes it; the form owns its lifetime.
        /// </summary>
        public void SetImage(System.Drawing.Image? image)
        {
            _sourceImage = image;
            Invalidate();
        }

        public void FitToView()
        {
            // Does nothing without an image or with an empty client area, such as while minimized;
            // fit mode then keeps its previous state.
            if (_sourceImage is null || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;
            _fitToView = true;
            _pan = PointF.Empty;
            // Never upscales: an 800×600 client with a 1600×900 image gives min(1, 0.5, 0.667) =
            // 0.5.
            Zoom = Math.Min(1f, Math.Min(ClientSize.Width / (float)_sourceImage.Width,
                ClientSize.Height / (float)_sourceImage.Height));
            Invalidate();
        }

        public void SetZoom(float zoom, Point anchor)
        {
            if (_sourceImage is null) return;
            var bounds = GetImageBounds();
            float oldZoom = Zoom;
            // Converts the anchor into unscaled image coordinates, so the same image point can be
            // put back under it after the zoom changes.
            float normalisedX = (anchor.X - bounds.X) / oldZoom;
            float normalisedY = (anchor.Y - bounds.Y) / oldZoom;
            Zoom = Math.Clamp(zoom, 0.05f, 16f);
            // Solves for the pan that keeps the anchored point fixed. Example: client 800×600,
            // image 400×300 at zoom 1 puts the image left edge at 200; anchor x 400 is image x
            // 200; at zoom 2 the centring offset is (800 − 800)/2 = 0, so pan x = 400 − 400 − 0 =
            // 0 and image x 200 lands back at 400.
            _pan = new PointF(anchor.X - normalisedX * Zoom - (ClientSize.Width - _sourceImage.Width * Zoom) / 2f,
                anchor.Y - normalisedY * Zoom - (ClientSize.Height - _sourceImage.Height * Zoom) / 2f);
            _fitToView = false;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_fitToView)
                FitToView();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(BackColor);
            if (_sourceImage is null) return;
            // Bicubic interpolation with high-quality pixel offset is applied on every paint, for
            // zoomed-in and zoomed-out views.
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            e.Graphics.DrawImage(_sourceImage, GetImageBounds());
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (_sourceImage is not null)
                SetZoom(Zoom * (e.Delta > 0 ? 1.15f : 1 / 1.15f), e.Location);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_sourceImage is null || e.Button != MouseButtons.Left) return;
            _dragging = true;
            _dragStart = e.Location;
            _panStart = _pan;
            // Mouse capture keeps move and up events coming while the pointer is dragged outside
            // the control.
            Capture = true;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            // The pan is the pan at drag start plus the total mouse movement since then, so
            // rounding errors do not build up between moves.
            _pan = new PointF(_panStart.X + e.X - _dragStart.X, _panStart.Y + e.Y - _dragStart.Y);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only the left-button release ends a drag, matching the left-only start in
            // OnMouseDown.
            if (e.Button != MouseButtons.Left) return;
            _dragging = false;
            Capture = false;
            Cursor = Cursors.Default;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button == MouseButtons.Left)
                FitToView();
        }

        /// <summary>
        /// The image is centred in the client area and then offset by _pan; with no image the
        /// rectangle is empty.
        /// </summary>
        private RectangleF GetImageBounds() => _sourceImage is not null
            ? new((ClientSize.Width - _sourceImage.Width * Zoom) / 2f + _pan.X, (ClientSize.Height - _sourceImage.Height * Zoom) / 2f + _pan.Y, _sourceImage.Width * Zoom, _sourceImage.Height * Zoom)
            : RectangleF.Empty;
    }
}
