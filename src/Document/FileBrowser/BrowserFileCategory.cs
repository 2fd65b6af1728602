/*
 * File-type categories combinable as flags; All ORs the five singles, value 31.
 */
namespace ImageSystem.Document.FileBrowser;

[Flags]
public enum BrowserFileCategory
{
    None = 0,
    Images = 1 << 0,
    Documents = 1 << 1,
    Archives = 1 << 2,
    Code = 1 << 3,
    Other = 1 << 4,
    All = Images | Documents | Archives | Code | Other
}
