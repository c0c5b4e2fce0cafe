/*
 * Declares five empty EventArgs subclasses, so a handler learns only that its event fired; two of
 * them are internal.
 */
using System;

namespace FileBrowser
{
    public class SelectedFileChangedEventArgs : EventArgs
    {
    }

    public class SelectedFolderChangedEventArgs : EventArgs
    {
    }

    class DragEnterEventArgs : EventArgs
    {
    }

    class DropEventArgs : EventArgs
    {
    }

    public class ContextMenuMouseHoverEventArgs : EventArgs
    {
    }
}
