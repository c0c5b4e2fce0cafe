/*
 * Shows license text in a panel and records acceptance as a marker file under the add-in's folder.
 * The constructor joins a bundled resource text with optional extra text, loads it into the
 * rich-text view and disables Done. Ticking the acceptance box enables Done, and clicking Done
 * writes the marker and raises notifyParent. IsEulaDone only checks that the marker exists.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace HPConsoleUICommon
{
    /// <summary>
    /// Interaction logic for EULAPanel.xaml
    /// </summary>
    public partial class EULAPanel : UserControl
    {
        /// <summary>
        /// Static, so all panels share it; each constructor overwrites it, and EULAPath and
        /// IsEulaDone use the value set last.
        /// </summary>
        public static string AddinName { get; set; }
        public static string EULAPath
        {
            get
            {
				// Relative path, resolved against the process's current directory; for example,
				// AddinName "Foo" gives addins\Foo\EULADone.
				return string.Format("addins\\{0}\\EULADone", AddinName);
            }
        }

		public EULAPanel(string addinName)
			: this( addinName, null )
		{
		}

        public EULAPanel(string addinName, string EULAText )
        {
            InitializeComponent();
            AddinName = addinName;
            StringBuilder textToShow = new StringBuilder( Properties.Resources.EULAText );
            // Null or empty extra text leaves only the resource text.
            if (!String.IsNullOrEmpty(EULAText))
            {
                textToShow.AppendLine();
                textToShow.Append(EULAText);
            }
            EULARTFText.loadDoc(textToShow.ToString());
            // Done stays disabled until the acceptance box is checked.
            btnDone.IsEnabled = false;
        }
        public event RoutedEventHandler notifyParent;

        public void Show()
        {
            Visibility = System.Windows.Visibility.Visible;
        }
        public void Hide()
        {
            Visibility = System.Windows.Visibility.Hidden; 
        }
        public static bool IsEulaDone()
        {
            try
            {
                return File.Exists(EULAPath);
            }
            catch
            {
                // Any exception during the check counts as not accepted.
                return false;
            }
        }

        private void eulaAccept_Click(object sender, RoutedEventArgs e)
        {
            // Follows the checkbox both ways, so unchecking disables Done again.
            btnDone.IsEnabled = eulaAccepted.IsChecked.Value;
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            File.WriteAllText( EULAPath, "Done" );
            if (notifyParent != null)
            {
                // Handlers receive a null sender and null event args.
                notifyParent(null, null);
            }
        }
    }
}
