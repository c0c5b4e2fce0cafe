/*
 * Declares the plugin and provider contracts of the file browser and the delegate types for its
 * events; nothing here has behavior. Column and view plugins both carry a name and info text. A
 * column plugin gives, per column name, the alignment and the text for a folder or file item. A
 * view plugin supplies a control and is told when a folder or file is selected or when to reset.
 * Providers hand plugins storage statistics and, for files, a stream; the version-2 providers add
 * overloads that take a ShellItem.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FileBrowser
{
    #region Event Handlers and Delegates

    public delegate void SelectedFileChangedEventHandler(object sender, SelectedFileChangedEventArgs e);

    public delegate void SelectedFolderChangedEventHandler(object sender, SelectedFolderChangedEventArgs e);

    /// <summary>
    /// This delegate and the next have no access modifier, so they are internal to the assembly.
    /// </summary>
    delegate void DragEnterEventHandler(object sender, DragEnterEventArgs e);

    delegate void DropEventHandler(object sender, DropEventArgs e);

    public delegate void ContextMenuMouseHoverEventHandler(object sender, ContextMenuMouseHoverEventArgs e);

    #endregion

    public interface IBrowserPlugin
    {
        string Name
        {
            get;
        }

        string Info
        {
            get;
        }
    }

    public interface IColumnPlugin : IBrowserPlugin
    {
        string[] ColumnNames
        {
            get;
        }
        HorizontalAlignment GetAlignment(string columnName);

        string GetFolderInfo(IDirInfoProvider provider, string columnName, ShellDll.ShellItem item);

        string GetFileInfo(IFileInfoProvider provider, string columnName, ShellDll.ShellItem item);
    }

    public interface IDirInfoProvider
    {
        ShellDll.ShellAPI.STATSTG GetDirInfo();

    }

    public interface IFileInfoProvider
    {
        ShellDll.ShellAPI.STATSTG GetFileInfo();

        Stream GetFileStream();

    }

    public interface IViewPlugin : IBrowserPlugin
    {
        string ViewName
        {
            get;
        }

        Control ViewControl
        {
            get;
        }

        void FolderSelected(IDirInfoProvider provider, ShellDll.ShellItem item);

        void FileSelected(IFileInfoProvider provider, ShellDll.ShellItem item);

        void Reset();

    }

    public interface IFileInfoProvider2 : IFileInfoProvider
    {
        ShellDll.IStream GetFileInfo(ShellDll.ShellItem item);
        Stream GetFileStream(ShellDll.ShellItem item);
    }

    public interface IDirectoryInfoProvider2 : IDirInfoProvider
    {
        ShellDll.IStorage GetDirInfo(ShellDll.ShellItem item);
    }
}
