using System.Windows.Forms;

namespace ImageSystem.Document.Common;

/// <summary>
/// <see cref="DataGridView"/> does not treat Insert as a grid command. Because the task list provides
/// row-query/edit management, Insert is the contextual shortcut for opening the new-task action.
/// </summary>
internal sealed class TaskDataGridView : DataGridView
{
    public event EventHandler? InsertKeyPressed;

    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Insert)
        {
            InsertKeyPressed?.Invoke(this, EventArgs.Empty);
            // Returning true marks Insert as handled, so the base grid never processes it.
            return true;
        }

        return base.ProcessDataGridViewKey(e);
    }
}
