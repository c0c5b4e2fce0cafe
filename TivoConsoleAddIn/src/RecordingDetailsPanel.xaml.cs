/*
 * Fills a details pane for one recording and drives a series-transfer button through the bound
 * SeriesButtonState property. The TivoFile overload writes the title, stats, description and
 * optional error text, and saves the series id and title. The LocalFile and RemoteFile overloads
 * call it first, then pick a button state, asking the remote interface whether the series is
 * already being offloaded. The two button handlers reuse the saved id and title, so a populate
 * call has to come before either click. DepopulateDetailsWindow blanks the text fields and hides
 * the button.
 */
using System;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

using TivoCommon;


namespace TivoConsoleAddIn
{
    /// <summary>
    /// Interaction logic for RecordingDetailsPanel.xaml
    /// </summary>
    public partial class RecordingDetailsPanel : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private String m_seriesId = string.Empty;        
        private String m_title = string.Empty;
        
        public enum SeriesButtonEnum { NOT_TRANSFERABLE, TRANSFERABLE, ALREADY_SETUP_FOR_TRANSFER, HIDE_BUTTON, COPY_PROTECTED };
        
        /// <summary>
        /// Starts hidden, so the button stays out of view until a file is shown.
        /// </summary>
        private SeriesButtonEnum seriesButtonState = SeriesButtonEnum.HIDE_BUTTON;

        private RemoteInterface m_ri;

        public RecordingDetailsPanel()
        {
            InitializeComponent();
            this.m_ri = TivoCommon.TivoCommon.GetTivoRemoteControl();         
            
        }

        public SeriesButtonEnum SeriesButtonState 
        {
            get 
            {

                return seriesButtonState; 
            }
            
            set
            {
                this.seriesButtonState = value;
                // The event is raised even when the new value equals the old one, so bindings
                // re-read the state on every assignment.
                OnPropertyChanged("SeriesButtonState");
            }
        }

        private void SetSeriesButtonState(String seriesId, bool copyProtected)
        {
            
        }

        /// <summary>
        /// Sets the state of the transfer series button based on the data for a local file
        /// </summary>
        /// <param name="file"></param>
        internal void PopulateDetailsWindow(LocalFile file)
        {
            // Passing null collapses the error box before the button state is chosen.
            PopulateDetailsWindow(file, null);

            // A local file can only end in ALREADY_SETUP_FOR_TRANSFER or HIDE_BUTTON; it is never
            // offered as TRANSFERABLE.
            if (this.m_ri.IsSeriesBeingOffloaded(file.SeriesId, file.SeriesTitle))
            {
                this.SeriesButtonState = SeriesButtonEnum.ALREADY_SETUP_FOR_TRANSFER;
            }
            else
            {
                this.SeriesButtonState = SeriesButtonEnum.HIDE_BUTTON;
            }


        }

        /// <summary>
        /// Sets the state of the transfer series button based on the data for a remote file
        /// </summary>
        /// <param name="file"></param>
        internal void PopulateDetailsWindow(RemoteFile file)
        {
            PopulateDetailsWindow(file, null);
            // The order of checks matters. A missing series id wins over copy protection, which
            // wins over the offload query. So a copy-protected recording of an offloaded series
            // still shows COPY_PROTECTED, and IsSeriesBeingOffloaded is never called for a file
            // without an id.
            if (string.IsNullOrEmpty(file.SeriesId))
            {
                this.SeriesButtonState = SeriesButtonEnum.NOT_TRANSFERABLE;
            }
            else if (file.CopyProtected)
            {
                this.SeriesButtonState = SeriesButtonEnum.COPY_PROTECTED;
            }
            else if (this.m_ri.IsSeriesBeingOffloaded(file.SeriesId, file.SeriesTitle))
            {
                this.SeriesButtonState = SeriesButtonEnum.ALREADY_SETUP_FOR_TRANSFER;
            }
            else 
            {
                this.SeriesButtonState = SeriesButtonEnum.TRANSFERABLE;
            } 
        }

        /// <summary>
        /// Sets the text in the details pane display for a recording from the dvr
        /// </summary>
        internal void PopulateDetailsWindow(TivoFile file, string errorMessage)
        {
            titleTextBlock.Text = file.Title;
            statsTextBox.Text = collectStats(file);
            descriptionTextBox.Text = collectDescription(file);

            // On a null or empty message, the old error text is left in the box but hidden.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                this.errorTextBox.Text = errorMessage;
                this.errorTextBox.Visibility = Visibility.Visible;
            }
            else
            {
                this.errorTextBox.Visibility = Visibility.Collapsed;
            }

            // Save for series button
            this.m_seriesId = file.SeriesId;
            // The series button handlers pass these saved values to the remote interface.
            this.m_title = file.Title;
        }

        /// <summary>
        /// Clears data from the details box.
        /// </summary>
        internal void DepopulateDetailsWindow()
        {
            this.titleTextBlock.Text = "";
            this.descriptionTextBox.Text = "";
            this.statsTextBox.Text = "";
            this.errorTextBox.Text = "";
            this.errorTextBox.Visibility = Visibility.Collapsed;
            // The saved series id and title are not cleared here.
            this.SeriesButtonState = SeriesButtonEnum.HIDE_BUTTON;
        }

        /// <summary>
        /// takes a file object and returns a string that is all the miscelaneous stats that should be rendered.
        /// </summary>
        private static String collectStats(TivoFile file)
        {
            String result = "";
            // Each part drops out when empty. With channel "702" and an empty station, the middle
            // line becomes "702 " followed by the newline.
            result += addIfNotEmpty(file.CaptureDate.ToLocalTime().ToShortDateString(), "", " ");
            result += addIfNotEmpty(file.CaptureDate.ToLocalTime().ToShortTimeString(), "", "\n");
            result += addIfNotEmpty(file.SourceChannel, "", " ");
            result += addIfNotEmpty(file.SourceStation, "", "");
            // This newline is added even when channel and station are both empty, which leaves a
            // blank line.
            result += "\n";
            result += addIfNotEmpty(file.Duration.ToString(), "Duration: ", "\n");

            return result;
        }
        
        /// <summary>
        /// Returns the prefix, value and suffix together, or nothing at all. For example, ("Pilot",
        /// "\"", "\" ") gives "\"Pilot\" " and (null, "\"", "\" ") gives "".
        /// </summary>
        private static String addIfNotEmpty(String queryString, String pre, String post)
        {
            if (!String.IsNullOrEmpty(queryString))
                return pre + queryString + post;
            else
                return "";
        }

        private static String collectDescription(TivoFile file)
        {
            String result = "";

            // The episode title is quoted and separated from the description by a space.
            result += addIfNotEmpty(file.EpisodeTitle, "\"", "\" ");
            result += addIfNotEmpty(file.Description, "", "");

            return result;
        }

        private void transferSeriesButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.m_ri != null)
            {
                this.m_ri.RecordSeries(this.m_seriesId, this.m_title);
                // The state changes only after RecordSeries returns; if the call throws, the
                // button keeps its old state.
                this.SeriesButtonState = SeriesButtonEnum.ALREADY_SETUP_FOR_TRANSFER;  
            }
            
        }

        private void cancelTransferSeriesButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.m_ri != null)
            {
                // Cancelling uses only the saved series id, not the title.
                this.m_ri.CancelRecordSeries(this.m_seriesId);
                this.SeriesButtonState = SeriesButtonEnum.TRANSFERABLE; 
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Copying to a local first means a handler removed after the null check cannot cause a
            // null call.
            System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
       
    }
}
