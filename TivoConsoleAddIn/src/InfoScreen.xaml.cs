/*
 * Shows the add-in's info text from an embedded resource. If the registry Platform value contains
 * "DATAVAULT", it first replaces every "MediaSmart Server" with "Data Vault", then loads the text
 * into rtfText.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using TivoCommon;
using HPCommon;

namespace TivoConsoleAddIn
{
    public partial class InfoScreen : UserControl
    {
		public InfoScreen()
        {
            InitializeComponent();

			String infotext = TivoConsoleAddIn.Properties.Resources.TivoInfo;

			if (isDataVault()) {
				infotext = infotext.Replace("MediaSmart Server", "Data Vault");
			}
			rtfText.loadDoc(infotext);

        }

        public string AddInName
        {
            get
            {
                return TivoCommon.TivoCommon.GetAddInName();
            }
        }
		// if this is not DV, then this will return false
		public bool isDataVault()
		{
			// Any exception from the registry read or the Contains check yields false, so the text
			// is left unchanged.
			try {
				String mspfamily = RegistryHelper.GetStringValue(@"Software\MellaDor\HP MediaSmart Server", "Platform", "");
				return mspfamily.Contains("DATAVAULT");
			} catch (Exception) {
				return false;
			}
		}
    }
}
