/*
 * Orders ListView rows by the BrowserFileEntry in each item's Tag. The column index chooses which
 * field is compared, and the result is negated for descending order. Each comparer is fixed to one
 * column and direction.
 */
using System.Collections;
using System.Windows.Forms;

namespace ImageSystem.Document.FileBrowser;

internal sealed class BrowserListViewComparer : IComparer
{
    private readonly int _column;
    private readonly bool _ascending;

    public BrowserListViewComparer(int column, bool ascending)
    {
        _column = column;
        _ascending = ascending;
    }

    public int Compare(object? x, object? y)
    {
        var left = (x as ListViewItem)?.Tag as BrowserFileEntry;
        var right = (y as ListViewItem)?.Tag as BrowserFileEntry;
        if (left is null || right is null)
        {
            return 0;
        }

        // Columns 0 to 5 map to name, type, size, modified, created and attributes, and any other
        // index compares paths. Null sizes, as folders have, sort before any file size.
        var result = _column switch
        {
            0 => StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name),
            1 => StringComparer.CurrentCultureIgnoreCase.Compare(left.Type, right.Type),
            2 => Nullable.Compare(left.Size, right.Size),
            3 => left.Modified.CompareTo(right.Modified),
            4 => left.Created.CompareTo(right.Created),
            5 => left.Attributes.CompareTo(right.Attributes),
            _ => StringComparer.CurrentCultureIgnoreCase.Compare(left.Path, right.Path)
        };

        return _ascending ? result : -result;
    }
}
