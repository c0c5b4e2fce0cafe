// Stand-in for the server's admin console (HPAdminConsole), the host program that loads the
// add-ins: the interfaces an add-in implements and the types it is handed. The console itself is
// a Windows program and is not rebuilt.
using System;
using System.IO;
using System.Windows;

namespace HPAdminConsole
{
    public static class AddInConsts
    {
        public const string ADMIN_CONSOLE_LOGGER_NAME = "Admin Console";

        public enum AddInLocation
        {
            TVOpenCategory
        }
    }

    public interface ICategoryLink
    {
        string Caption { get; }
        AddInConsts.AddInLocation Location { get; }
    }

    public class CategoryLink : ICategoryLink
    {
        public CategoryLink(string caption, AddInConsts.AddInLocation location)
        {
            Caption = caption;
            Location = location;
        }

        public string Caption { get; private set; }
        public AddInConsts.AddInLocation Location { get; private set; }
    }

    public interface IHPAddIn
    {
        string GetName();
        ICategoryLink GetCategoryLink();
        FrameworkElement GetDefaultScreen();
        IPopupScreen GetInfoScreen();
        IPopupScreen GetSettingsScreen();
        Stream GetIcon();
    }

    /// <summary>
    /// The console's popup window around an add-in's screen.
    /// </summary>
    public interface IPopup
    {
        event EventHandler<UIClosingEventArgs> UIClosing;
    }

    public interface IPopupScreen
    {
        event EventHandler<AddInClosedEventArgs> AddInClosed;
        FrameworkElement GetScreen();
        void Open(IPopup appObj);
        void Close(IPopup appObj);
    }

    /// <summary>
    /// The popup is closing; setting Cancel keeps it open.
    /// </summary>
    public class UIClosingEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    /// <summary>
    /// The add-in asks the console to close its popup.
    /// </summary>
    public class AddInClosedEventArgs : EventArgs
    {
    }

    public class CloseEventArgs : AddInClosedEventArgs
    {
    }
}
