/*
 * Saves window bounds, maximized state, selected tab, shared sizes and splitter distances into one
 * JSON file keyed by string, and reapplies them when forms open. The constructor loads the whole
 * dictionary once. RestoreAndTrack and TrackSplitterDistance read from that dictionary, then
 * attach handlers that restart a 350 ms WinForms timer on each move, resize, tab change or
 * splitter drag, so only the last change in a burst is written. Each save updates the dictionary
 * under a lock and rewrites the whole file through a temporary file. Split containers in a tracked
 * form's control tree also get their minimum panel sizes shrunk to fit when space is tight.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Serilog;

namespace ImageSystem.Document.Common;

/// <summary>Stores window positions per key and restores their state on launch.</summary>
public sealed class WindowLayoutService
{
	private readonly string _layoutPath;
	/// <summary>
	/// In-memory copy of every saved entry, including forms not opened this session; each save
	/// serializes all of it, so those entries are kept.
	/// </summary>
	private readonly Dictionary<string, WindowPlacement> _placements;
	/// <summary>
	/// Taken around each dictionary update and its file write, so an update and its persist happen
	/// together.
	/// </summary>
	private readonly object _sync = new();
	/// <summary>
	/// Lets RestoreSelectedTab find a form's layout key later; the entry is removed when the form
	/// closes.
	/// </summary>
	private readonly Dictionary<Form, string> _layoutKeys = [];
	/// <summary>
	/// One debounce timer per tracked form; Dictionary.Add throws if the same form is passed to
	/// RestoreAndTrack twice while still open.
	/// </summary>
	private readonly Dictionary<Form, System.Windows.Forms.Timer> _saveTimers = [];
	/// <summary>
	/// Roots whose ControlAdded handler is already attached; entries are removed on Disposed.
	/// </summary>
	private readonly HashSet<Control> _trackedControlTrees = [];
	private readonly HashSet<SplitContainer> _trackedSplitters = [];

	public WindowLayoutService(string layoutPath)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(layoutPath);
		// A full path gives PersistPlacements a directory part to create and a target that does
		// not depend on the working directory at save time.
		_layoutPath = Path.GetFullPath(layoutPath);
		// A missing, malformed or unreadable file yields an empty dictionary, so every form starts
		// with its defaults.
		_placements = LoadPlacements(_layoutPath);
	}

	/// <summary>Restores a form's saved size, position, selected tab, and maximized state, then keeps saving them.</summary>
	public void RestoreAndTrack(Form form, string key, FormWindowState defaultState = FormWindowState.Normal, string? sharedSizeKey = null)
	{
		ArgumentNullException.ThrowIfNull(form);
		ArgumentException.ThrowIfNullOrWhiteSpace(key);
		if (form.IsDisposed) throw new ObjectDisposedException(form.Name);
		// MDI children start at 800×600 with a 600×400 minimum, and ClampToVisibleArea uses that
		// minimum instead of 320×240.
		if (form.MdiParent is not null)
		{
			form.MinimumSize = new Size(600, 400);
			form.Size = new Size(800, 600);
		}
		// Only the first TabControl that is a direct child of the form is tracked; nested tab
		// controls are not searched.
		var tabs = form.Controls.OfType<TabControl>().FirstOrDefault();
		// A shared size is common to all forms passing the same sharedSizeKey and overrides the
		// per-key size but not the position; it is used only if it passes IsValid.
		var sharedSize = sharedSizeKey is not null && _placements.TryGetValue(GetSharedSizeKey(sharedSizeKey), out var saved) && IsValid(saved)
			? saved : null;
		// Entries outside the IsValid range count as missing, so the form falls back to
		// defaultState.
		if (_placements.TryGetValue(key, out var placement) && IsValid(placement))
		{
			form.StartPosition = FormStartPosition.Manual;
			// Restore the clamped bounds first, then apply the maximized state.
			form.WindowState = FormWindowState.Normal;
			var bounds = RectangleFrom(placement);
			if (sharedSize is not null) bounds.Size = new Size(sharedSize.Width, sharedSize.Height);
			// Example: saved 2000×1200 at (1800, -50) on a 1920×1040 working area at the origin
			// clamps to 1920×1040 at (0, 0).
			form.Bounds = ClampToVisibleArea(form, bounds);
			// The saved index is applied only if it is in range for the current page count, so a
			// form with fewer tabs keeps its designer selection.
			if (tabs is not null && placement.SelectedTab is int selected && selected >= 0 && selected < tabs.TabPages.Count)
				tabs.SelectedIndex = selected;
			form.WindowState = placement.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
		}
		else
		{
			// Without a per-key entry the form keeps its own location, but still takes the clamped
			// shared size.
			if (sharedSize is not null) form.Size = ClampToVisibleArea(form, new Rectangle(form.Location, new Size(sharedSize.Width, sharedSize.Height))).Size;
			form.WindowState = defaultState;
		}

		WinFormsDocumentStyler.Apply(form);
		// Each tracked event restarts this timer, so a drag raising many Move events produces one
		// save 350 ms after the last event.
		var timer = new System.Windows.Forms.Timer { Interval = 350 };
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			SavePlacement(form, key, sharedSizeKey, tabs);
		};
		_saveTimers.Add(form, timer);
		_layoutKeys.Add(form, key);
		form.Move += SaveWhileIdle;
		form.Resize += SaveWhileIdle;
		if (tabs is not null)
			tabs.SelectedIndexChanged += SaveWhileIdle;
		TrackSplitters(form);
		// Closing flushes any pending save immediately, then detaches the handlers and releases
		// the timer and key entries for this form.
		form.FormClosed += (_, _) =>
		{
			timer.Stop();
			SavePlacement(form, key, sharedSizeKey, tabs);
			form.Move -= SaveWhileIdle;
			form.Resize -= SaveWhileIdle;
			if (tabs is not null) tabs.SelectedIndexChanged -= SaveWhileIdle;
			timer.Dispose();
			_saveTimers.Remove(form);
			_layoutKeys.Remove(form);
		};

		void SaveWhileIdle(object? _, EventArgs __)
		{
			// Returning here leaves any already pending timer running; SavePlacement rejects a
			// save that fires while the form is still minimized.
			if (form.WindowState == FormWindowState.Minimized) return;
			timer.Stop();
			timer.Start();
		}
	}

	/// <summary>Selects a form's saved tab before its contents are lazy-loaded.</summary>
	public void RestoreSelectedTab(Form form)
	{
		ArgumentNullException.ThrowIfNull(form);
		// This only works for forms passed to RestoreAndTrack and not yet closed, and only when a
		// tab index was saved for their key.
		if (form.IsDisposed || !_layoutKeys.TryGetValue(form, out var key)
			|| !_placements.TryGetValue(key, out var placement)
			|| placement.SelectedTab is not int selected)
			return;
		var tabs = form.Controls.OfType<TabControl>().FirstOrDefault();
		if (tabs is not null && selected >= 0 && selected < tabs.TabPages.Count) tabs.SelectedIndex = selected;
	}

        /// <summary>Restores and remembers an application-owned splitter without changing its visual design.</summary>
        public void TrackSplitterDistance(Form form, SplitContainer splitter, string key, int defaultDistance)
        {
                ArgumentNullException.ThrowIfNull(form);
                ArgumentNullException.ThrowIfNull(splitter);
                ArgumentException.ThrowIfNullOrWhiteSpace(key);
                if (form.IsDisposed) throw new ObjectDisposedException(form.Name);
                if (defaultDistance <= 0) throw new ArgumentOutOfRangeException(nameof(defaultDistance));
                // Safety tracking is attached first, so it captures the designer's minimum sizes
                // and distance before any restore changes them.
                TrackSplitterSafety(splitter);

                var layoutKey = GetSplitterDistanceKey(key);
                // Splitter distances reuse WindowPlacement with Width holding the distance and
                // Height set to 1 as a marker; entries lacking that marker or with a non-positive
                // width are ignored.
                var savedDistance = _placements.TryGetValue(layoutKey, out var placement) && placement.Height == 1 && placement.Width > 0
                        ? placement.Width
                        : defaultDistance;
                // Set while this code assigns the distance, so OnSplitterMoved ignores the
                // resulting event and does not schedule a save for a clamped value.
                var applyingDistance = false;
                var timer = new System.Windows.Forms.Timer { Interval = 350 };
                timer.Tick += (_, _) =>
                {
                        timer.Stop();
                        SaveSplitterDistance();
                };

                void RestoreSavedDistance()
                {
                        if (form.IsDisposed || splitter.IsDisposed) return;
                        // Example: a vertical splitter 500 wide with both minimums 25 and
                        // SplitterWidth 4 gives minimum 54 and maximum 471; a saved 600 becomes
                        // 471 and a saved 10 becomes 25.
                        var available = splitter.Orientation == Orientation.Vertical ? splitter.Width : splitter.Height;
                        var minimum = splitter.Panel1MinSize + splitter.Panel2MinSize + splitter.SplitterWidth;
                        // When the splitter is too small, nothing is applied; a later SizeChanged
                        // retries with the unchanged savedDistance.
                        if (available <= minimum) return;
                        var maximum = available - splitter.Panel2MinSize - splitter.SplitterWidth;
                        if (maximum < splitter.Panel1MinSize) return;
                        var desired = Math.Clamp(savedDistance, splitter.Panel1MinSize, maximum);
                        if (splitter.SplitterDistance == desired) return;
                        applyingDistance = true;
                        try { splitter.SplitterDistance = desired; }
                        finally { applyingDistance = false; }
                }

                void SaveSplitterDistance()
                {
                        if (form.IsDisposed || splitter.IsDisposed) return;
                        var available = splitter.Orientation == Orientation.Vertical ? splitter.Width : splitter.Height;
                        if (available <= splitter.Panel1MinSize + splitter.Panel2MinSize + splitter.SplitterWidth) return;
                        // Updating savedDistance here makes later restores after resizing aim for
                        // the value just written.
                        savedDistance = splitter.SplitterDistance;
                        lock (_sync)
                        {
                                // X, Y and Maximized carry no meaning for splitter entries.
                                _placements[layoutKey] = new WindowPlacement(0, 0, savedDistance, 1, false);
                                try { PersistPlacements(); }
                                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Log.Error(exception, "Unable to save splitter layout for {SplitterKey}", key); }
                        }
                }

                void OnShown(object? _, EventArgs __) => RestoreSavedDistance();

                // Restoring on every size change re-clamps toward the saved distance, so the
                // splitter returns to it once room returns.
                void OnSizeChanged(object? _, EventArgs __) => RestoreSavedDistance();

                void OnSplitterMoved(object? _, SplitterEventArgs __)
                {
                        if (applyingDistance) return;
                        // Only moves not caused by RestoreSavedDistance change the remembered
                        // distance and restart the 350 ms save timer.
                        savedDistance = splitter.SplitterDistance;
                        timer.Stop();
                        timer.Start();
                }

                // Flushes the latest distance on close and detaches every handler, including this
                // one.
                void OnFormClosed(object? _, FormClosedEventArgs __)
                {
                        timer.Stop();
                        SaveSplitterDistance();
                        timer.Dispose();
                        form.Shown -= OnShown;
                        splitter.SizeChanged -= OnSizeChanged;
                        splitter.SplitterMoved -= OnSplitterMoved;
                        form.FormClosed -= OnFormClosed;
                }

                form.Shown += OnShown;
                splitter.SizeChanged += OnSizeChanged;
                splitter.SplitterMoved += OnSplitterMoved;
                form.FormClosed += OnFormClosed;
        }
        // Tracks every split container in a control tree, including controls added later.
        private void TrackSplitters(Control root)
        {
                // HashSet.Add returns false for a root already tracked, which stops duplicate
                // handlers and repeated recursion.
                if (!_trackedControlTrees.Add(root)) return;

                // Children added later are walked the same way, so split containers inserted at
                // run time are also covered.
                root.ControlAdded += (_, e) =>
                {
                        if (e.Control is not null) TrackSplitters(e.Control);
                };
                root.Disposed += (_, _) => _trackedControlTrees.Remove(root);

                if (root is SplitContainer splitter) TrackSplitterSafety(splitter);
                foreach (Control child in root.Controls) TrackSplitters(child);
        }

        // Keeps a split container's minimum panel sizes within its available span,
        // shrinking them proportionally when they do not fit and restoring the
        // requested sizes and divider position whenever enough room returns.
        private void TrackSplitterSafety(SplitContainer splitter)
        {
                // Each splitter gets its safety handlers at most once while it is alive.
                if (!_trackedSplitters.Add(splitter)) return;

                var requestedPanel1Minimum = splitter.Panel1MinSize;
                var requestedPanel2Minimum = splitter.Panel2MinSize;
                var requestedDistance = splitter.SplitterDistance;
                var applying = false;

                void ApplySafety()
                {
                        if (splitter.IsDisposed || splitter.Disposing) return;
                        // Minimums raised elsewhere after tracking are adopted, but the shrunken
                        // values this method installs never lower the requested ones.
                        requestedPanel1Minimum = Math.Max(requestedPanel1Minimum, splitter.Panel1MinSize);
                        requestedPanel2Minimum = Math.Max(requestedPanel2Minimum, splitter.Panel2MinSize);
                        var available = splitter.Orientation == Orientation.Vertical
                                ? splitter.ClientSize.Width
                                : splitter.ClientSize.Height;
                        // Span is the pixel length the two panels share once the divider is
                        // removed; a negative span means no layout yet and nothing is changed.
                        var span = available - splitter.SplitterWidth;
                        if (span < 0) return;

                        var panel1Minimum = requestedPanel1Minimum;
                        var panel2Minimum = requestedPanel2Minimum;
                        var totalMinimum = (long)panel1Minimum + panel2Minimum;
                        // Preserve the requested proportions when both minimums do not fit, never below zero.
                        if (totalMinimum > span)
                        {
                                // Example: span 300 with requested minimums 200 and 250 (total
                                // 450) gives panel1 300*200/450 = 133 and panel2 167; long
                                // arithmetic avoids int overflow.
                                panel1Minimum = totalMinimum == 0 ? 0 : (int)(span * (long)panel1Minimum / totalMinimum);
                                panel2Minimum = span - panel1Minimum;
                        }
                        // The divider keeps the requested position when possible, otherwise it is
                        // pulled inside the range the new minimums allow.
                        var desiredDistance = Math.Clamp(requestedDistance, panel1Minimum, span - panel2Minimum);
                        applying = true;
                        try
                        {
                                // WinForms itself validates MinSize when either value is set.
                                // Clearing both temporarily prevents a transient argument error and
                                // then installs the proportionally safe minimums.
                                if (splitter.Panel1MinSize != 0) splitter.Panel1MinSize = 0;
                                if (splitter.Panel2MinSize != 0) splitter.Panel2MinSize = 0;
                                // The distance is set while both minimums are zero, and the new
                                // minimums are installed afterwards, so no intermediate state
                                // breaks WinForms validation.
                                if (splitter.SplitterDistance != desiredDistance) splitter.SplitterDistance = desiredDistance;
                                if (splitter.Panel1MinSize != panel1Minimum) splitter.Panel1MinSize = panel1Minimum;
                                if (splitter.Panel2MinSize != panel2Minimum) splitter.Panel2MinSize = panel2Minimum;
                        }
                        finally { applying = false; }
                }

                splitter.SizeChanged += (_, _) => ApplySafety();
                splitter.SplitterMoved += (_, _) =>
                {
                        // The flag keeps the method's own adjustments from overwriting the
                        // position the user chose.
                        if (!applying) requestedDistance = splitter.SplitterDistance;
                };
                splitter.Disposed += (_, _) => _trackedSplitters.Remove(splitter);
                ApplySafety();
        }

	private void SavePlacement(Form form, string key, string? sharedSizeKey, TabControl? tabs)
	{
		if (form.IsDisposed || form.WindowState == FormWindowState.Minimized) return;
		// For a maximized form, RestoreBounds keeps the normal bounds, so un-maximizing after a
		// restore returns to them.
		var bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
		if (bounds.Width <= 0 || bounds.Height <= 0) return;

		lock (_sync)
		{
			_placements[key] = new(bounds.X, bounds.Y, bounds.Width, bounds.Height, form.WindowState == FormWindowState.Maximized, tabs?.SelectedIndex);
			// The shared-size entry stores only width and height, at position 0, 0 and not
			// maximized.
			if (sharedSizeKey is not null) _placements[GetSharedSizeKey(sharedSizeKey)] = new WindowPlacement(0, 0, bounds.Width, bounds.Height, false);
			// IO and access errors are logged and the in-memory placement is kept; it is written
			// again with the next successful save.
			try { PersistPlacements(); }
			catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Log.Error(exception, "Unable to save window layout for {WindowKey}", key); }
		}
	}

	private static Dictionary<string, WindowPlacement> LoadPlacements(string path)
	{
		// Keys compare ordinally, so layout keys are case-sensitive.
		if (!File.Exists(path)) return new Dictionary<string, WindowPlacement>(StringComparer.Ordinal);
		try
		{
			var bytes = File.ReadAllBytes(path);
			// Uses the source-generated JSON context; a file containing JSON null yields an empty
			// dictionary.
			var loaded = JsonSerializer.Deserialize(bytes, WindowLayoutJsonContext.Default.DictionaryStringWindowPlacement);
			return loaded ?? new Dictionary<string, WindowPlacement>(StringComparer.Ordinal);
		}
		catch (JsonException exception)
		{
			Log.Warning(exception, "Saved window layout is invalid; default window positions will be used");
			return new Dictionary<string, WindowPlacement>(StringComparer.Ordinal);
		}
		catch (IOException exception)
		{
			Log.Warning(exception, "Saved window layout could not be read; default window positions will be used");
			return new Dictionary<string, WindowPlacement>(StringComparer.Ordinal);
		}
	}

	private void PersistPlacements()
	{
		// The directory is created on every save, so a deleted settings folder is recreated.
		Directory.CreateDirectory(Path.GetDirectoryName(_layoutPath)!);
		// Writing to a side file first means the real file is swapped only after a complete write;
		// the finally block removes the side file if a step threw.
		var temporaryPath = _layoutPath + ".tmp";
		try
		{
			var json = JsonSerializer.SerializeToUtf8Bytes(_placements, WindowLayoutJsonContext.Default.DictionaryStringWindowPlacement);
			File.WriteAllBytes(temporaryPath, json);
			// File.Replace with no backup path swaps the new content in; File.Move covers the
			// first save, when no target exists.
			if (File.Exists(_layoutPath)) File.Replace(temporaryPath, _layoutPath, null);
			else File.Move(temporaryPath, _layoutPath);
		}
		finally
		{
			if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
		}
	}

	/// <summary>
	/// Prefixes keep shared-size and splitter entries apart from form keys in the same dictionary.
	/// </summary>
	private static string GetSharedSizeKey(string key) => "$shared-size:" + key;
        private static string GetSplitterDistanceKey(string key) => "$splitter-distance:" + key;

        private static Rectangle RectangleFrom(WindowPlacement placement) => new(placement.X, placement.Y, placement.Width, placement.Height);

	/// <summary>
	/// Accepts sizes from 200×150 up to 20,000 in each dimension; shared-size and window entries
	/// outside that range are ignored.
	/// </summary>
	private static bool IsValid(WindowPlacement placement) =>
		placement.Width >= 200 && placement.Height >= 150 && placement.Width <= 20_000 && placement.Height <= 20_000;

	/// <summary>Keeps a restored form at a minimum size and inside the visible desktop or parent client area.</summary>
	private static Rectangle ClampToVisibleArea(Form form, Rectangle bounds)
	{
		// MDI children clamp to the parent's client area; other forms use the first screen whose
		// working area intersects the bounds, then the primary screen, then the first screen.
		var work = form.MdiParent is { } parent ? parent.ClientRectangle : (Screen.AllScreens.FirstOrDefault(candidate => candidate.WorkingArea.IntersectsWith(bounds)) ?? Screen.PrimaryScreen ?? Screen.AllScreens[0]).WorkingArea;
		var minimumWidth = form.MdiParent is null ? 320 : form.MinimumSize.Width;
		var minimumHeight = form.MdiParent is null ? 240 : form.MinimumSize.Height;
                // Math.Max keeps the upper bound at least the minimum, so Math.Clamp does not
                // throw when the working area is smaller than the minimum size.
                var width = Math.Clamp(bounds.Width, minimumWidth, Math.Max(minimumWidth, work.Width));
                var height = Math.Clamp(bounds.Height, minimumHeight, Math.Max(minimumHeight, work.Height));
                var x = Math.Clamp(bounds.X, work.Left, Math.Max(work.Left, work.Right - width));
                var y = Math.Clamp(bounds.Y, work.Top, Math.Max(work.Top, work.Bottom - height));
		return new Rectangle(x, y, width, height);
	}

	/// <summary>A JSON DTO for a saved window, shared size, or splitter placement.</summary>
	internal sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized, int? SelectedTab = null);
}
