/*
 * A grid that sends Insert, Enter, Delete and Ctrl+Z to actions supplied through
 * SetKeyboardActions, and leaves every other key to the grid's normal handling.
 */
using System.Windows.Forms;

namespace ImageSystem.Document.Transformations;

internal sealed class CatalogDataGridView : DataGridView
{
    private Action? _insertAction;
    private Action? _openAction;
    private Action? _deleteAction;
    private Action? _undoAction;

    public void SetKeyboardActions(Action insert, Action open, Action delete, Action undo)
    {
        _insertAction = insert;
        _openAction = open;
        _deleteAction = delete;
        _undoAction = undo;
    }

    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        // Ctrl+Z is checked first. Other keys match on KeyCode alone, so Ctrl+Delete still runs
        // the delete action.
        var action = e.Control && e.KeyCode == Keys.Z ? _undoAction : e.KeyCode switch
        {
            Keys.Insert => _insertAction,
            Keys.Enter => _openAction,
            Keys.Delete => _deleteAction,
            _ => null,
        };
        if (action is null)
            return base.ProcessDataGridViewKey(e);

        // Marking the key handled and returning true stops the grid's own response, such as Enter
        // moving to the next row.
        e.Handled = true;
        e.SuppressKeyPress = true;
        action();
        return true;
    }
}
