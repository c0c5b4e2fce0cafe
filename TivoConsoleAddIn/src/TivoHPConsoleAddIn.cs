/*
 * Plugs the TiVo offload add-in into the HP admin console, which calls the IHPAddIn methods to get
 * its name, category link, main screen, popup screens and icon. The remote control object, default
 * screen and encoded icon are created once in the constructor and reused. The info and settings
 * popups are built new on every request.
 */
using System.AddIn;

using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Drawing.Imaging;

using System.IO;

using HPAdminConsole;

using TivoCommon;
using HPCommon;

namespace TivoConsoleAddIn
{
	[AddIn("HPTivoOffload")]
	public class TivoHPConsoleAddIn : IHPAddIn
	{
		/// <summary>
		/// One logger shared by all instances; other classes in the assembly reach it through
		/// getLogger.
		/// </summary>
		private static HpAppLog log = new HpAppLog(AddInConsts.ADMIN_CONSOLE_LOGGER_NAME);
		private DefaultScreen defaultScreen;
		private RemoteInterface ri;
		/// <summary>
		/// Holds the PNG-encoded icon bytes, written once by the constructor and only read
		/// afterwards.
		/// </summary>
		private System.IO.MemoryStream myIconInStream = new MemoryStream();
   

        private ICategoryLink categoryLink = new CategoryLink(TivoConsoleAddIn.Properties.Resources.Caption, AddInConsts.AddInLocation.TVOpenCategory);

        public TivoHPConsoleAddIn()
        {
		ri = TivoCommon.TivoCommon.GetTivoRemoteControl();
            defaultScreen = new DefaultScreen();
            // The icon is encoded to PNG once, here. GetIcon returns a fresh stream over these
            // bytes on every call.
            TivoConsoleAddIn.Properties.Resources.TiVowithglow.Save(myIconInStream, ImageFormat.Png);
        }


        internal static HpAppLog getLogger()
        {
            return log;
        }

        #region IHPAddIn Members

        public string GetName()
        {
            return TivoCommon.TivoCommon.GetAddInName();
        }

        public ICategoryLink GetCategoryLink()
        {
            return this.categoryLink;
        }

        public System.Windows.FrameworkElement GetDefaultScreen()
        {
            return this.defaultScreen;
        }

        public IPopupScreen GetInfoScreen()
        {
            return new InfoPopupScreen();
        }

        public IPopupScreen GetSettingsScreen()
        {
            return new ConfigPopupScreen();
        }

        public System.IO.Stream GetIcon()
        {           
            // ToArray copies the bytes, so each caller gets its own stream starting at position
            // zero, and disposing it leaves the cached icon intact.
            return new MemoryStream(myIconInStream.ToArray());
        }

        #endregion

    }
}
