using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TivoCommon;
using HPAdminConsole;
using System.Text.RegularExpressions;

namespace TivoConsoleAddIn
{
    public partial class Configuration : System.Windows.Controls.UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// DvrListControl binds to this instance through DvrList. It is cleared and refilled, never
        /// replaced, so the binding keeps seeing changes.
        /// </summary>
        private ObservableCollection<TivoDvr> dvrList = new ObservableCollection<TivoDvr>();
        private readonly RemoteInterface m_ri;

        /// <summary>
        /// The member names must match the DataTrigger values in Configuration.xaml, or no status
        /// text shows.
        /// </summary>
        public enum MakEnum { MAK_MATCHES_TIVOS, NO_TIVOS, MAK_DOES_NOT_MATCH, NO_MAK_SET };

        /// <summary>
        /// Until CheckMakValue runs, this holds the default enum value 0, MAK_MATCHES_TIVOS, so the
        /// status text reads as a valid key before any check.
        /// </summary>
        MakEnum makStatus;

        public Configuration()
        {
            // m_ri may be null. Update, btnOkay_Click and IsMakDifferent test it before use, and
            // CheckMakValue is only reached from those guarded paths.
            this.m_ri = TivoCommon.TivoCommon.GetTivoRemoteControl();
            InitializeComponent();
        }

        // Show the eula
        internal void ShowAcceptEula()
        {            
            // EulaNote and MainGrid share grid row 0, so exactly one of them is visible at a time.
            this.EulaNote.Visibility = Visibility.Visible;
            this.MainGrid.Visibility = Visibility.Collapsed;
        }

        
        // Hide the Eula and display the rest of the window
        internal void HideAcceptEula()
        {           
            this.EulaNote.Visibility = Visibility.Collapsed;
            this.MainGrid.Visibility = Visibility.Visible;
        }

        /// Populate the Dvr list and show the EULA if needed
        public void Update()
        {
            // Nothing is asked of the recorders until the EULA has been accepted.
            if (HPConsoleUICommon.EULAPanel.IsEulaDone())
            {
                HideAcceptEula();
                if (m_ri != null)
                {
                    // Any exception from listing or checking is swallowed. The list may be left
                    // empty or partly filled, and MakStatus keeps its previous value.
                    try
                    {
                        // The list must be filled first, because CheckMakValue decides NO_TIVOS
                        // from dvrList.Count.
                        UpdateDvrList();
                        CheckMakValue();
                    }
                    catch (Exception)
                    {
                        // couldn't connect to the tivos, do nothing
                    }
                }
            }
            else
            {
                ShowAcceptEula();
            }
        }

        private void CheckMakValue()
        {
            // The box gets the MakIsSet placeholder, never the key itself. The focus handlers,
            // btnOkay_Click and IsMakDifferent all treat this exact text as "no new entry".
            if (m_ri.IsMAKSet())
            {
                this.makTextBox.Text = Properties.Resources.MakIsSet;
            }
            // Of course if no Tivos are found we don't know whether it's valid
            if (dvrList.Count > 0)
            {
                if (m_ri.IsMAKValid())
                {
                    this.MakStatus = MakEnum.MAK_MATCHES_TIVOS;
                }
                else
                {
                    // The key is not valid here, so this only separates "wrong key" from "no key".
                    if (m_ri.IsMAKSet())
                    {
                        this.MakStatus = MakEnum.MAK_DOES_NOT_MATCH;
                    }
                    else
                    {
                        this.MakStatus = MakEnum.NO_MAK_SET;
                    }
                }
            }
            else
                this.MakStatus = MakEnum.NO_TIVOS;
        }

        private void UpdateDvrList()
        {
            // Observers see a reset, then one add per recorder. If GetTivos throws, the list stays
            // empty.
            dvrList.Clear();

            List<TivoDvr> tivos = m_ri.GetTivos();
            
            foreach (TivoDvr tivo in tivos)
            {
                dvrList.Add(tivo);
            }
        }

        public MakEnum MakStatus
        {
            get
            {
                return makStatus;
            }

            set
            {
                this.makStatus = value;
                OnPropertyChanged("MakStatus");
            }
        }

        protected void OnPropertyChanged(string name)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        ///  Returns a  ObservableCollection of the Tivos detected on the network.
        /// </summary>
        public ObservableCollection<TivoDvr> DvrList
        {
            get
            {
                return dvrList;
            }
        }

        /// <summary>
        /// When the mak is in focus, we want it to be in "default" state which if user typed in a mak will go away, but if they didn't they can just tab through it.
        /// </summary>
        private void makTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // The placeholder is cleared so typing starts blank. A key the user typed earlier is
            // left in place.
            if (makTextBox.Text.Equals(Properties.Resources.MakIsSet))
                makTextBox.Clear();
        }

        /// <summary>
        /// When the mak loses focus we need to either reset to the default value if no text is there, or fill in the default value if there was one there before.
        /// </summary>
        private void makTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // An empty box goes back to the placeholder. This happens whether or not a key is
            // actually stored.
            if (makTextBox.Text.Equals(Properties.Resources.MakIsSet) || String.IsNullOrEmpty(makTextBox.Text))
                makTextBox.Text = Properties.Resources.MakIsSet;
        }
        
        /// <summary>
        /// Called when the user is gone from the folder browsing window.
        /// </summary>
        private void browseOutputFoldersWindow_Closed(object sender, EventArgs e)
        {
            this.IsEnabled = true;
        }

        private void btnOkay_Click(object sender, RoutedEventArgs e)
        {
            string currentMak = makTextBox.Text;

            // Nothing new was entered, don't apply anything
            if ( String.IsNullOrEmpty(currentMak) || currentMak.Equals( Properties.Resources.MakIsSet ))
            {
                MakDescText.Foreground = (Brush)FindResource("foregroundColor");
                return;
            }

            // This requires exactly ten digits, so "0123456789" passes and "012345678" or "01234
            // 56789" fails. In .NET, \d also matches non-ASCII Unicode decimal digits, and $ also
            // matches before one trailing newline.
            if (Regex.IsMatch(makTextBox.Text, "^\\d{10}$"))
            {
                MakDescText.Foreground = (Brush)FindResource("foregroundColor");
            }
            else
            {
                // Red marks the format hint (makErrorMsg) as the thing to fix. It is only a visual
                // cue.
                MakDescText.Foreground = (Brush)FindResource("errorColor");
            }

            // Look for new tivos based on the new Mak, in case a user put it before attaching the new Tivo.
            if (m_ri != null)
            {
                // The entry is passed to SetMAK whatever the format result, then the list of
                // recorders and the key status are re-checked. A failure leaves the status as it
                // was.
                try
                {
                    m_ri.SetMAK(makTextBox.Text);
                    UpdateDvrList();
                    CheckMakValue();
                }
                catch (Exception)
                {
                    //We didn't find any tivos.
                }
            }
        }

        // Used in xaml to bind with the Name in bottom left corner of the window
        public string AddInName
        {
            get
            {
                // The binding reads this once. It is computed on each get.
                return TivoCommon.TivoCommon.GetAddInName();
            }
        }

        // This is called when the configuration screen is closed.
        internal void FinishClick()
        {
            // The save happens without a prompt. A true result from IsMakDifferent guarantees m_ri
            // is not null.
            if (IsMakDifferent())
                m_ri.SetMAK(makTextBox.Text);
        }
        
        // Is the current entry in the Mak box both different from the real mak and appear to be a mak?
        internal bool IsMakDifferent()
        {
            if (m_ri != null)
            {
                String newMak = makTextBox.Text;

                // All of these must hold: the box is non-empty, is not the placeholder, has the
                // ten-digit format, and differs from the stored key, where a null stored key
                // counts as different. With "1111111111" stored, the entry "1111111111" gives
                // false and "2222222222" gives true.
                if ( !String.IsNullOrEmpty( newMak ))
                    if (!newMak.Equals(Properties.Resources.MakIsSet))
                        if ( Regex.IsMatch(makTextBox.Text, "^\\d{10}$"))
                            if (m_ri.GetMAK() == null || !m_ri.GetMAK().Equals(newMak))
                            {
                                return true;
                            }
            }
            return false;
        }

        public void HandleClosingEvent(UIClosingEventArgs evt)
        {
            String newMak = makTextBox.Text;

            // If the Mak is different from the existing MAK, and is the right format, prompt user to save
            if (IsMakDifferent())
            {
                // Yes saves. Cancel vetoes the close through evt.Cancel. No drops the entry and
                // lets the close go ahead.
                MessageBoxResult result = MessageBox.Show(Properties.Resources.makSaveConfirm, Properties.Resources.saveDialogCaption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    m_ri.SetMAK(newMak);
                }
                else if (result == MessageBoxResult.Cancel)
                {
                    evt.Cancel = true;
                }
                // else ignore the changes
            }
        }
    }


    /// <summary>
    /// This wraps one Configuration instance as the console's popup screen. GetScreen always
    /// returns that same instance.
    /// </summary>
    class ConfigPopupScreen : IPopupScreen
    {
        public event EventHandler<AddInClosedEventArgs> AddInClosed;

        private Configuration config = new Configuration();

        public ConfigPopupScreen()
        {
            // The Finish button's Click is hooked here, so Finish saves through FinishClick before
            // asking to close.
            config.FinishButton.Click += new System.Windows.RoutedEventHandler(finishButton_Click); 
        }

        private void finishButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            config.FinishClick();
            AddInUIReadyForClose(); // Causes the Admin Console Shim to call instance.Close() on this add-in
        }

        internal void AddInUIReadyForClose()
        {
            // With no subscriber, no close request is raised.
            if (AddInClosed != null)
            {
                CloseEventArgs theEvent = new CloseEventArgs();
                AddInClosed(this, theEvent);
            }
        }

        ///<Summary>
        /// This returns the screen for the AdminConsole UI.
        ///</Summary>
        public System.Windows.FrameworkElement GetScreen()
        {
            return config;
        }

        public void Open(IPopup appObj)
        {                 
            // Update runs on every Open, so the list and key status are refreshed each time the
            // screen is shown.
            config.Update();
            appObj.UIClosing += new EventHandler<UIClosingEventArgs>(appObj_UIClosing);
        }

        public void Close(IPopup appObj)
        {
            // A new delegate for the same target and method compares equal, so this removes the
            // handler added in Open.
            appObj.UIClosing -= new EventHandler<UIClosingEventArgs>(appObj_UIClosing);
        }

        void appObj_UIClosing(object sender, UIClosingEventArgs e)
        {
            config.HandleClosingEvent(e);
        }

    }



}

namespace TivoConsoleAddIn.Properties {
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // This class was auto-generated by the StronglyTypedResourceBuilder
    // class via a tool like ResGen or Visual Studio.
    // To add or remove a member, edit your .ResX file then rerun ResGen
    // with the /str option, or rebuild your VS project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Left null, ResourceManager uses the current thread's CurrentUICulture for every lookup.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // The manager is created on first use. Concurrent first calls may each build one,
                // and the last assignment is kept.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("TivoConsoleAddIn.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you accept the End User License Agreement?.
        /// </summary>
        public static string AcceptEulaInstr {
            get {
                // GetString returns null when a name is missing from the resources.
                return ResourceManager.GetString("AcceptEulaInstr", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap BrokenGreenDot {
            get {
                // GetObject returns null for a missing name, and the cast then yields null. A
                // non-Bitmap resource of that name makes the cast throw InvalidCastException.
                object obj = ResourceManager.GetObject("BrokenGreenDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Hit to cancel all selected transfers.
        /// </summary>
        public static string cancelButtonDefaultToolTip {
            get {
                return ResourceManager.GetString("cancelButtonDefaultToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Transfers cannot be canceled because the files are already on a Tivo..
        /// </summary>
        public static string cancelButtonDisabledToolTip {
            get {
                return ResourceManager.GetString("cancelButtonDisabledToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to CANCEL.
        /// </summary>
        public static string cancelTransButton {
            get {
                return ResourceManager.GetString("cancelTransButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click here to stop recording this series.
        /// </summary>
        public static string cancelTransferSeriesToolTip {
            get {
                return ResourceManager.GetString("cancelTransferSeriesToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TiVo Music and Photo Access Configuration.
        /// </summary>
        public static string Caption {
            get {
                return ResourceManager.GetString("Caption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TiVo Music and Photo Access Configuration.
        /// </summary>
        public static string ConfigurationHeaderText {
            get {
                return ResourceManager.GetString("ConfigurationHeaderText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  Click &quot;OK&quot; to save this value..
        /// </summary>
        public static string CurrentMakStatusEnd {
            get {
                return ResourceManager.GetString("CurrentMakStatusEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current Media Access Key: .
        /// </summary>
        public static string CurrentMakStatusLabel {
            get {
                return ResourceManager.GetString("CurrentMakStatusLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Date Recorded.
        /// </summary>
        public static string dateRecColHeader {
            get {
                return ResourceManager.GetString("dateRecColHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to DELETE.
        /// </summary>
        public static string deleteButtonText {
            get {
                return ResourceManager.GetString("deleteButtonText", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recordings you have already transferred can be deleted from the Tivo.
        ///NEVER DELETE RECORDINGS FROM THE TIVO THAT HAVE NOT BEEN TRANSFERRED!!!.
        /// </summary>
        public static string deleteInstructions {
            get {
                return ResourceManager.GetString("deleteInstructions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to delete the selected recordings from the TiVo?
        ///
        ///This cannot be undone..
        /// </summary>
        public static string deletePromptQuestion {
            get {
                return ResourceManager.GetString("deletePromptQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Duration (min).
        /// </summary>
        public static string durationColHeader {
            get {
                return ResourceManager.GetString("durationColHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap Failed {
            get {
                object obj = ResourceManager.GetObject("Failed", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Files On Server.
        /// </summary>
        public static string filesOnServerHeader {
            get {
                return ResourceManager.GetString("filesOnServerHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Files on TiVos.
        /// </summary>
        public static string filesOnTivosHeader {
            get {
                return ResourceManager.GetString("filesOnTivosHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to OK.
        /// </summary>
        public static string finishButton {
            get {
                return ResourceManager.GetString("finishButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap GhostbustersDot {
            get {
                object obj = ResourceManager.GetObject("GhostbustersDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap GreenDot {
            get {
                object obj = ResourceManager.GetObject("GreenDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to HD.
        /// </summary>
        public static string hdColHeader {
            get {
                return ResourceManager.GetString("hdColHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Type your Media Access Key (10 digits) into the text box and then click String.Empty to save it..
        /// </summary>
        public static string makBoxToolTip {
            get {
                return ResourceManager.GetString("makBoxToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attempt to find a Tivo based on this Media Access Key? (Note: does not save info).
        /// </summary>
        public static string makErrorConfMsg {
            get {
                return ResourceManager.GetString("makErrorConfMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please check the format of your Media Access Key: it should be only numeric characters, and 10 of them..
        /// </summary>
        public static string makErrorMsg {
            get {
                return ResourceManager.GetString("makErrorMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Current MAK.
        /// </summary>
        public static string MakIsSet {
            // This text doubles as the "unchanged" marker in the key box. Editing or translating
            // it changes what counts as no new entry. Every comparison reads this same property,
            // so they stay consistent.
            get {
                return ResourceManager.GetString("MakIsSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Media Access Key: .
        /// </summary>
        public static string MakLabel {
            get {
                return ResourceManager.GetString("MakLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to save the newly entered Media Access Key?.
        /// </summary>
        public static string makSaveConfirm {
            get {
                return ResourceManager.GetString("makSaveConfirm", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No MAK set.
        /// </summary>
        public static string NoMakSet {
            get {
                return ResourceManager.GetString("NoMakSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Information about this recording is unavailable, try &quot;Retry&quot;..
        /// </summary>
        public static string noSeriesInfoToolTip {
            get {
                return ResourceManager.GetString("noSeriesInfoToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please check network connection, and media access key in Settings tabdog..
        /// </summary>
        public static string noTivoConfErrorMsg {
            get {
                return ResourceManager.GetString("noTivoConfErrorMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to No TiVos detected.
        /// </summary>
        public static string noTivoErrorMsg {
            get {
                return ResourceManager.GetString("noTivoErrorMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Percent Transferred.
        /// </summary>
        public static string percentTransColHeader {
            get {
                return ResourceManager.GetString("percentTransColHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Please Wait....
        /// </summary>
        public static string pleaseWait {
            get {
                return ResourceManager.GetString("pleaseWait", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap RecordingDot {
            get {
                object obj = ResourceManager.GetObject("RecordingDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attempt to transfer all selected recordings.
        /// </summary>
        public static string retryButtonDefaultToolTip {
            get {
                return ResourceManager.GetString("retryButtonDefaultToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to You cannot retry the transfers because the files are already on a Tivo..
        /// </summary>
        public static string retryButtonDisabledToolTip {
            get {
                return ResourceManager.GetString("retryButtonDisabledToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to RETRY.
        /// </summary>
        public static string retryTransButton {
            get {
                return ResourceManager.GetString("retryTransButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Do you want to save your changes?.
        /// </summary>
        public static string saveChangesQuestion {
            get {
                return ResourceManager.GetString("saveChangesQuestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Save.
        /// </summary>
        public static string saveDialogCaption {
            get {
                return ResourceManager.GetString("saveDialogCaption", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Saved!.
        /// </summary>
        public static string saveTitle {
            get {
                return ResourceManager.GetString("saveTitle", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap server {
            get {
                object obj = ResourceManager.GetObject("server", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Size (MB).
        /// </summary>
        public static string sizeColHeader {
            get {
                return ResourceManager.GetString("sizeColHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Test Mak.
        /// </summary>
        public static string testMakButton {
            get {
                return ResourceManager.GetString("testMakButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Title.
        /// </summary>
        public static string titleColHeader {
            get {
                return ResourceManager.GetString("titleColHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Tivo DVR.
        /// </summary>
        public static string tivoDvrColHeader {
            get {
                return ResourceManager.GetString("tivoDvrColHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TiVo Software End User License Agreement
        ///{ InsertEulaHere }
        ///TiVo Software – End User License Agreement
        ///U.S. GOVERNMENT RESTRICTED RIGHTS LEGEND
        ///U.S. Government Restricted Rights legend: This Software and its documentation are provided with RESTRICTED RIGHTS. Use, duplication or restrictions by the Government is subject to the restrictions set forth in DFARS 252.227-7014 and FAR 52.227-7013 or, as applicable, 48 C.F.R. § 227.7102-2 and FAR 52.227-19, or any successor regulations. Compli [rest of string was truncated]&quot;;.
        /// </summary>
        public static string TivoEula {
            get {
                return ResourceManager.GetString("TivoEula", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to The TiVo Add-In allows you to transfer TV shows from a TiVo Series 3 or TiVo HD onto your Windows Home Server..
        /// </summary>
        public static string TivoInfo {
            get {
                return ResourceManager.GetString("TivoInfo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TiVo(s) Found!.
        /// </summary>
        public static string tivosFoundMsg {
            get {
                return ResourceManager.GetString("tivosFoundMsg", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap TiVoSuggestionDot {
            get {
                object obj = ResourceManager.GetObject("TiVoSuggestionDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap TiVowithglow {
            get {
                object obj = ResourceManager.GetObject("TiVowithglow", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to TRANSFER.
        /// </summary>
        public static string transferButton {
            get {
                return ResourceManager.GetString("transferButton", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Attempts transfer of all selected recordings, starting with the topmost one in the list. Tivo files already on the server are not transferred..
        /// </summary>
        public static string transferButtonDefaultToolTip {
            get {
                return ResourceManager.GetString("transferButtonDefaultToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to All selected recordings are already located on your Windows Home Server..
        /// </summary>
        public static string transferButtonDisabledToolTip {
            get {
                return ResourceManager.GetString("transferButtonDisabledToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap TransferDot {
            get {
                object obj = ResourceManager.GetObject("TransferDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recordings that are available to be transferred from your TiVo .
        /// </summary>
        public static string transferInstructions {
            get {
                return ResourceManager.GetString("transferInstructions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to This recording is copy protected.  Copy protection has been enforced by the source company.  Because of this it can not be transferred..
        /// </summary>
        public static string transferSeriesCopyProtectedToolTip {
            get {
                return ResourceManager.GetString("transferSeriesCopyProtectedToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Click here to transfer all of the recordings in this series from your Tivo.
        /// </summary>
        public static string transferSeriesToolTip {
            get {
                return ResourceManager.GetString("transferSeriesToolTip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Recordings you are transferring or have already transferred from your TiVo. 
        ///
        ///NOTE:
        ///---If you cancel at any time te transfer of a recording you will see the small download progress window from TiVo. NEVER USE ITS &quot;CANCEL&quot; BUTTON AS THIS WILL CAUSE YOUR TIVO TO LOCK UP.
        ///-Also there is a known issue with a transfer thatis had its &quot;Cancel&quot; button pushed showing up in the &quot;Transferring&quot; list. Do not worry, it will eventually become available for you to delete..
        /// </summary>
        public static string transferStatusInstructions {
            get {
                return ResourceManager.GetString("transferStatusInstructions", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Transfer.
        /// </summary>
        public static string TransferTabHeader {
            get {
                return ResourceManager.GetString("TransferTabHeader", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Would you like to transfer all of the .
        /// </summary>
        public static string TransferToolTipBegin {
            get {
                return ResourceManager.GetString("TransferToolTipBegin", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to  in this series from your TiVo?.
        /// </summary>
        public static string TransferToolTipEnd {
            get {
                return ResourceManager.GetString("TransferToolTipEnd", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Valid MAK.
        /// </summary>
        public static string ValidMakSet {
            get {
                return ResourceManager.GetString("ValidMakSet", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap YellowCheckMarkDot {
            get {
                object obj = ResourceManager.GetObject("YellowCheckMarkDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap YellowDot {
            get {
                object obj = ResourceManager.GetObject("YellowDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap YellowDoubleCheckMarkDot {
            get {
                object obj = ResourceManager.GetObject("YellowDoubleCheckMarkDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        public static System.Drawing.Bitmap YellowExclamationDot {
            get {
                object obj = ResourceManager.GetObject("YellowExclamationDot", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
