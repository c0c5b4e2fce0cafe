using System;

using HPAdminConsole;

namespace TivoConsoleAddIn
{
    /// <summary>
    /// This wraps one InfoScreen instance as the console's popup screen, as ConfigPopupScreen
    /// wraps Configuration. The info screen has nothing to save, so opening and closing change
    /// nothing.
    /// </summary>
    class InfoPopupScreen : IPopupScreen
    {
        public event EventHandler<AddInClosedEventArgs> AddInClosed;

        private InfoScreen info = new InfoScreen();

        public System.Windows.FrameworkElement GetScreen()
        {
            return info;
        }

        public void Open(IPopup appObj)
        {
        }

        public void Close(IPopup appObj)
        {
        }
    }
}
