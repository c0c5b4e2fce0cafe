using System;

namespace WHSConsoleService {

    /// <summary>
    /// Proxy allows us to interact with the client side Console program.
    /// </summary>
    public interface IWHSConsoleProxy {
        /// <summary>
        /// Tells the console that it can enable the settings apply button.
        /// </summary>
        void EnableSettingsApply();

        /// <summary>
        /// Tells the console to open one of its help files.
        /// </summary>
        /// <param name="fileName">
        /// The name of the help file.
        /// </param>
        /// <param name="guidTopic">
        /// The guid of the help topic to open.
        /// </param>
        void OpenHelp(string fileName, string guidTopic);

        /// <summary>
        /// Tells the console to open its settings screen.
        /// </summary>
        /// <param name="settingsPageGuid">
        /// The guid of the tab to open.
        /// </param>
        void OpenSettings(Guid settingsPageGuid);

        /// <summary>
        /// Open a tab in the console.
        /// </summary>
        /// <param name="tabGuid">
        /// The guid of the tab guid to open.
        /// </param>
        void OpenTab(Guid tabGuid);

        /// <summary>
        /// Open a url in the console.
        /// </summary>
        /// <param name="url">
        /// The url to open.
        /// </param>
        void OpenUrl(string url);

        /// <summary>
        /// Exit the console.
        /// </summary>
        void ExitConsole();
    }
}
