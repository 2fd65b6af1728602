/*
 * Reports a failed action in its own MDI child window. Show builds the form through the document
 * factory, which passes the action text, the exception and the optional retry to the form's
 * constructor. Show then registers the window with the layout service under a new key and brings
 * it to the front. The form shows the action, the message and the full exception in read-only
 * fields, copies a plain-text report to the clipboard, and runs the retry with its button disabled
 * until the retry ends.
 */
using System.Runtime.InteropServices;
using ImageSystem.Document.Common;
using Serilog;

namespace ImageSystem.Document.Shared;

/// <summary>Opens the MDI document that reports a failed action.</summary>
public static class SharedExceptionDocuments
{
    public static void Show(IDocumentFactory documentFactory, Form owner, string action, Exception exception,
        WindowLayoutService layout, Func<Task>? retry = null)
    {
        ArgumentNullException.ThrowIfNull(documentFactory);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(exception);
        ArgumentNullException.ThrowIfNull(layout);
        // A null retry still binds to the constructor's Func<Task>? parameter, because the factory
        // lets null fill a reference-type parameter.
        var document = documentFactory.Create<SharedExceptionDocumentForm>(action, exception, retry);
        document.MdiParent = owner;
        // A new GUID for each call gives every exception window its own layout key, so no two
        // windows share one saved entry.
        layout.RestoreAndTrack(document, $"ExceptionDocument:{Guid.NewGuid():N}", FormWindowState.Normal, nameof(SharedExceptionDocumentForm));
        document.Show();
        document.Activate();
    }
}

/// <summary>Shows a failed action with its message and full exception, a Copy command and, when the action can run again, Retry.</summary>
internal sealed class SharedExceptionDocumentForm : Form
{
    /// <summary>
    /// The action, the message and the full exception as one block of text, the same text that Copy
    /// puts on the clipboard.
    /// </summary>
    private readonly string _report;
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };

    public SharedExceptionDocumentForm(string action, Exception exception, Func<Task>? retry)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // A blank action appears as "Unnamed action" in the title, the fields and the report.
        action = string.IsNullOrWhiteSpace(action) ? "Unnamed action" : action;
        _report = $"Action: {action}{Environment.NewLine}Message: {exception.Message}{Environment.NewLine}{Environment.NewLine}{exception}";
        Text = "Exception — " + action;
        Size = new Size(900, 600);
        MinimumSize = new Size(600, 400);

        var toolbar = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        toolbar.Items.Add(new ToolStripButton("Copy", null, (_, _) => Copy()));
        if (retry is not null)
        {
            var retryButton = new ToolStripButton("Retry");
            // RetryAsync catches the retry's failures itself, so none escape the async event
            // handler.
            retryButton.Click += async (_, _) => await RetryAsync(retry, retryButton);
            toolbar.Items.Add(retryButton);
        }

        // Row 0 sizes to the action text, row 1 gives the message 70 pixels and row 2 gives the
        // details the rest of the space.
        var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 3, Padding = new Padding(12) };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        AddField(fields, 0, "Action", action, multiline: false);
        AddField(fields, 1, "Message", exception.Message, multiline: true);
        // Only the details field gets a monospace font.
        AddField(fields, 2, "Details", exception.ToString(), multiline: true).Font = new Font(FontFamily.GenericMonospace, 9F);

        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.Add(new TabPage("Exception") { Controls = { fields } });
        var statusStrip = new StatusStrip();
        statusStrip.Items.Add(_status);
        // In WinForms, controls added later are docked first, so adding the fill tab control
        // before the toolbar and status strip leaves it the space those two do not take.
        Controls.Add(tabs);
        Controls.Add(toolbar);
        Controls.Add(statusStrip);
    }

    private static TextBox AddField(TableLayoutPanel fields, int row, string label, string value, bool multiline)
    {
        fields.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, Padding = new Padding(0, 5, 8, 5) }, 0, row);
        // Only the message row wraps; the action and details fields keep their lines and scroll.
        // Bare \n breaks become Environment.NewLine so that they show as line breaks.
        var box = new TextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Multiline = multiline,
            ScrollBars = multiline ? ScrollBars.Both : ScrollBars.None,
            WordWrap = row == 1,
            Text = value.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
        };
        fields.Controls.Add(box, 1, row);
        return box;
    }

    private void Copy()
    {
        try
        {
            // A clipboard failure is logged and shown in the status bar instead of being thrown.
            Clipboard.SetText(_report);
            _status.Text = "Exception details copied to the clipboard.";
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            Log.Error(ex, "Unable to copy exception details to the clipboard");
            _status.Text = "Unable to copy the exception details: " + ex.Message;
        }
    }

    private async Task RetryAsync(Func<Task> retry, ToolStripButton retryButton)
    {
        // The button stays disabled while the retry runs, so the retry cannot be started twice at
        // once.
        retryButton.Enabled = false;
        _status.Text = "Retrying...";
        try
        {
            await retry();
            // Checks IsDisposed because the window may have been closed while the retry was
            // awaited.
            if (!IsDisposed) _status.Text = "Retry completed.";
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Retry failed");
            if (!IsDisposed) _status.Text = "Retry failed: " + exception.Message;
        }
        finally
        {
            if (!IsDisposed) retryButton.Enabled = true;
        }
    }
}
