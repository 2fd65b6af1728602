/*
 * Shows a top-most tool window asking whether a named running task should be cancelled. It reports
 * the answer once through the callback: true for Cancel task, false otherwise. Respond records the
 * answer, invokes the callback and closes the form. The FormClosed handler reports false only if
 * nothing was answered yet.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ImageSystem.Document.Common;

/// <summary>
/// A minimal, non-focus-stealing prompt for long-running tasks. Keep Running is the default response
/// because an accidental cancellation request could interrupt a legitimate migration or import.
/// </summary>
internal sealed class TaskCancellationPromptForm : Form
{
    private readonly Action<bool> _respond;
    /// <summary>
    /// Set before the callback and Close run, so the close that Respond triggers does not report a
    /// second time.
    /// </summary>
    private bool _answered;

    public TaskCancellationPromptForm(string taskName, TimeSpan elapsed, Action<bool> respond)
    {
        // Throws for a null, empty or whitespace name.
        ArgumentException.ThrowIfNullOrWhiteSpace(taskName);
        _respond = respond ?? throw new ArgumentNullException(nameof(respond));

        Text = "Task is still running";
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(440, 150);

        TableLayoutPanel layout = new()
        {
            ColumnCount = 1,
            Dock = DockStyle.Fill,
            Padding = new Padding(12),
            RowCount = 2
        };
        // The message row takes all remaining height and the button row fits its content.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Label message = new()
        {
            Dock = DockStyle.Fill,
            Text = $"'{taskName}' has been running for {elapsed:g}. Would you like to request cancellation?",
            TextAlign = ContentAlignment.MiddleLeft
        };
        layout.Controls.Add(message, 0, 0);

        FlowLayoutPanel buttons = new()
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        Button keepRunning = new()
        {
            AutoSize = true,
            Text = "Keep running"
        };
        Button cancelTask = new()
        {
            AutoSize = true,
            Text = "Cancel task"
        };
        keepRunning.Click += (_, _) => Respond(false);
        cancelTask.Click += (_, _) => Respond(true);
        // With right-to-left flow, Keep running, added first, sits at the right edge.
        buttons.Controls.AddRange([keepRunning, cancelTask]);
        layout.Controls.Add(buttons, 0, 1);

        Controls.Add(layout);
        AcceptButton = keepRunning;
        // Enter and Escape both keep the task running, so neither key can request cancellation.
        CancelButton = keepRunning;
        FormClosed += (_, _) =>
        {
            // Closing from the title bar counts as Keep running.
            if (!_answered) Respond(false);
        };
    }

    private void Respond(bool cancelTask)
    {
        if (_answered) return;
        _answered = true;
        // The caller's callback finishes before the form closes.
        _respond(cancelTask);
        Close();
    }
}
