/*
 * Drives a WPF console screen that polls a TiVo remote-control interface and mirrors three lists:
 * recordings on each DVR, pending transfer jobs, and shows already copied to local storage. A
 * low-priority DispatcherTimer calls UpdateScreen, which first checks DVR and media access key
 * status and refreshes the three lists only when that check passes. Each refresh clears and
 * refills an ObservableCollection and then reselects, by identity fields, the rows that were
 * selected before. Button handlers send copy, cancel, retry or delete requests through the same
 * interface and shorten the timer interval to one second so the results appear quickly.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Threading;

using TivoCommon;
using HPConsoleUICommon;

namespace TivoConsoleAddIn
{
    public partial class DefaultScreen : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Polling timer that is also used as a scheduler: UpdateScreen resets it to 20 seconds
        /// after each tick, and the action handlers drop it to one second so the next refresh comes
        /// sooner.
        /// </summary>
        private readonly DispatcherTimer TimerClock = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        /// <summary>
        /// Fetched lazily in UpdateScreen and kept once non-null; while it is null no list is
        /// refreshed.
        /// </summary>
        private RemoteInterface m_ri;
        /// <summary>
        /// Holds the DVRs found on the last status check; UpdateRemoteFiles walks this collection
        /// to query each DVR in turn.
        /// </summary>
        private ObservableCollection<TivoDvr> dvrList = new ObservableCollection<TivoDvr>();

        private readonly EULAPanel eulaPanel = new EULAPanel("TivoConsoleAddin", Properties.Resources.TivoEula);

        /// <summary>
        /// The remote, transfer and local collections are exposed through properties, and each is
        /// cleared and refilled on every successful refresh rather than updated in place.
        /// </summary>
        private readonly ObservableCollection<RemoteFile> remoteFiles = new ObservableCollection<RemoteFile>();
        private readonly ObservableCollection<CopyState> transferFiles = new ObservableCollection<CopyState>();
        private readonly ObservableCollection<LocalFile> localFiles = new ObservableCollection<LocalFile>();


        /// <summary>
        /// The polling timer starts even while the EULA is shown, so updates still run behind the
        /// hidden main content.
        /// </summary>
        public DefaultScreen()
        {
            InitializeComponent();

            if (!EULAPanel.IsEulaDone())
            {
                ShowEula();
            }
            StartUpdateScreenThread();
        }

        /// <summary>
        /// Called from the constructor and again from EulaDone; it resets the interval to 150 ms so
        /// the first refresh after a start comes almost at once.
        /// </summary>
        private void StartUpdateScreenThread()
        {
            TimerClock.Interval = new TimeSpan(0, 0, 0, 0, 150);
            // Removing the handler before adding it keeps a single subscription when this method
            // runs a second time, so UpdateScreen never fires twice per tick.
            TimerClock.Tick -= new EventHandler(UpdateScreen);
            TimerClock.Tick += new EventHandler(UpdateScreen);
            // This lowers the priority of the dispatcher's whole thread, which is the UI thread,
            // not only the timer.
            TimerClock.Dispatcher.Thread.Priority = ThreadPriority.Lowest;
            TimerClock.Start();
        }
 
        /// <summary>
        /// If the remote interface is still unavailable, nothing is refreshed and the method only
        /// sets the 20-second interval, so the lookup is retried at that pace.
        /// </summary>
        public void UpdateScreen(object sender, EventArgs e)
        {
            if (m_ri == null)
            {
                m_ri = TivoCommon.TivoCommon.GetTivoRemoteControl();
            }

            if (m_ri != null)
            {
                // The lists are refreshed in the order local, transfer, remote, and only when
                // UpdateTivoStatus returns true.
                if (UpdateTivoStatus())
                {                   
                    UpdateLocalFiles();
                    UpdateTransferFiles();
                    UpdateRemoteFiles();
                } 
            }

            // Set ourselves back into slow mode.
            TimerClock.Interval = new TimeSpan(0, 0, 20);
        }

        public ObservableCollection<TivoDvr> DvrList
        {
            get { return dvrList; }
        }

        /// <summary>
        /// Returns false when the key check fails or an exception is thrown; with zero DVRs it
        /// shows the NoTivos message but still returns true, so the file lists are refreshed
        /// anyway.
        /// </summary>
        private bool UpdateTivoStatus()
        {
            bool bRetVal;

            try
            {
                bRetVal = true;
                // make these visible again.  If we have an error it'll 
                // get hidden below
                DvrListControl.Visibility = System.Windows.Visibility.Visible;
                MakError.Visibility = System.Windows.Visibility.Hidden;
                NoTivos.Visibility = System.Windows.Visibility.Hidden;
                NoMakSet.Visibility = System.Windows.Visibility.Hidden;

                // The collection is emptied before GetTivos runs, so if that call throws the list
                // stays empty until the next successful tick.
                dvrList.Clear();

                List<TivoDvr> dvrs = m_ri.GetTivos();
                foreach (TivoDvr dvr in dvrs)
                {
                    dvrList.Add(dvr);
                }

                if (dvrList.Count == 0)
                {
                    NoTivos.Visibility = System.Windows.Visibility.Visible;
                }
                else if (!m_ri.IsMAKValid())
                {
                    // An invalid key stops the file refresh. A key that is set but wrong hides the
                    // DVR list and shows MakError, while a key that is missing shows NoMakSet and
                    // keeps the list visible.
                    bRetVal = false;
                    if (m_ri.IsMAKSet())
                    {
                        DvrListControl.Visibility = System.Windows.Visibility.Hidden;
                        MakError.Visibility = System.Windows.Visibility.Visible;
                    }
                    else
                    {
                        NoMakSet.Visibility = System.Windows.Visibility.Visible;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while querying is shown as "no TiVos" and also hides the DVR list.
                NoTivos.Visibility = System.Windows.Visibility.Visible;
                DvrListControl.Visibility = System.Windows.Visibility.Hidden;
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Hides the first child of MainGrid, which is assumed to be the main content, and places
        /// the EULA panel in grid row 1. EulaDone undoes this when the panel raises notifyParent.
        /// </summary>
        private void ShowEula()
        {
            MainGrid.Children[0].Visibility = System.Windows.Visibility.Hidden;
            MainGrid.Children.Add(eulaPanel);
            eulaPanel.SetValue(Grid.RowProperty, 1);
            eulaPanel.notifyParent += new RoutedEventHandler(EulaDone);
            eulaPanel.Width = 770.0;
            eulaPanel.Show();
        }

        private void EulaDone(object sender, RoutedEventArgs e)
        {
            eulaPanel.Hide();
            RestoreControls();
            // Restarting sets the interval back to 150 ms, so the lists are refreshed right after
            // the EULA is accepted.
            StartUpdateScreenThread();
        }

        private void RestoreControls()
        {
            MainGrid.Children[0].Visibility = System.Windows.Visibility.Visible;
        }

        /* REMOTE DVR FILES CODE *******************************************************/

        public ObservableCollection<RemoteFile> RemoteFiles
        {
            get { return remoteFiles; }
        }

        private void UpdateRemoteFiles()
        {
            // Remember selected items
            RemoteFile[] rfList = new RemoteFile[RemoteFilesList.SelectedItems.Count];
            // The selection is copied to an array first because clearing the bound collection
            // drops the selected rows.
            RemoteFilesList.SelectedItems.CopyTo(rfList, 0);

            remoteFiles.Clear();

            foreach (TivoDvr dvr in DvrList)
            {
                TivoError err;
                string dvrId = dvr.Id;
                List<RemoteFile> response = m_ri.GetNowPlaying(dvrId, out err);
               
                // A DVR that reports an error simply adds no rows; the others are still listed.
                if (err == TivoError.NoError)
                {
                    foreach(RemoteFile remoteFileEntry in response)
                    {
                        remoteFiles.Add(remoteFileEntry);
                    }
                }
            }

            // Rows are matched by the pair UniqueId and TivoUid, because the refresh creates new
            // objects. For example, a recording with UniqueId 7 on DVR A is reselected only if DVR
            // A still lists UniqueId 7.
            foreach (RemoteFile rf in rfList)
            {
                for (int i = 0; i < RemoteFilesList.Items.Count; ++i)
                {
                    RemoteFile temp = RemoteFilesList.Items.GetItemAt(i) as RemoteFile;

                    // If the files have the same name and TivoId then they are the same.
                    if (rf.UniqueId == temp.UniqueId && rf.TivoUid == temp.TivoUid)
                    {
                        RemoteFilesList.SelectedItems.Add(temp);
                        break;
                    }
                }
            }
        }

        private void transferButton_Click(object sender, RoutedEventArgs e)
        {
            try
           {
                // If one copy request throws, the loop stops and the remaining selected files are
                // not queued, and the error is swallowed.
                foreach (RemoteFile copyFile in RemoteFilesList.SelectedItems)
                {
                    m_ri.CopyFile(copyFile);
                }
            }
            catch (Exception)
            {
            }

            // Update the files now so the new transfers appear
            TimerClock.Interval = new TimeSpan(0, 0, 1);
        }


        /// <summary>
        /// Transfer is enabled only when every selected recording is neither copy-protected nor
        /// marked with the CAUTION icon. With three rows selected and one copy-protected, the
        /// button is disabled and shows the disabled tooltip.
        /// </summary>
        private void RemoteFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RemoteFilesList.SelectedItems.Count <= 0)
            {
                transferButton.IsEnabled = false;
                transferButton.ToolTip = null;
                dvrDetailsPanel.DepopulateDetailsWindow();
            }
            else
            {
                transferButton.IsEnabled = true;
                transferButton.ToolTip = TivoConsoleAddIn.Properties.Resources.transferButtonDefaultToolTip;

                // Only the primary selected item is shown in the details panel, even when several
                // rows are selected.
                dvrDetailsPanel.PopulateDetailsWindow(RemoteFilesList.SelectedItem as RemoteFile);

                foreach (RemoteFile file in RemoteFilesList.SelectedItems)
                {
                    if (file.CopyProtected)
                    {
                        transferButton.IsEnabled = false;
                        transferButton.ToolTip = TivoConsoleAddIn.Properties.Resources.transferButtonDisabledToolTip;
                        break;
                    }
                    else if (file.CustomIcon == CustomIcon.CAUTION)
                    {
                        transferButton.IsEnabled = false;
                        transferButton.ToolTip = TivoConsoleAddIn.Properties.Resources.transferButtonDisabledToolTip;
                        break;
                    }
                }
            }
        }

        /* TRANSFERRED FILES CODE *******************************************************/

        public string TransferToolTip
        {
            // Builds the tooltip from three resource strings, with the transfer tab's header set
            // in single quotes between the start and end text.
            get { return Properties.Resources.TransferToolTipBegin + " '" + Properties.Resources.TransferTabHeader + "' " + Properties.Resources.TransferToolTipEnd; }
        }

        public ObservableCollection<CopyState> TransferFiles
        {
            get { return transferFiles; }
        }

        private bool transferJobsActive;
        /// <summary>
        /// Bound by the UI; the setter raises PropertyChanged on every assignment, even when the
        /// value does not change.
        /// </summary>
        public bool TransferJobsActive
        {
            get { return transferJobsActive;  }
            set 
            {
                transferJobsActive = value;
                OnPropertyChanged("TransferJobsActive");
            }
        }

        private void UpdateTransferFiles()
        {
            // Remember selected items
            CopyState[] csList = new CopyState[filesTransferStatusTable.SelectedItems.Count];
            filesTransferStatusTable.SelectedItems.CopyTo(csList, 0);

            transferFiles.Clear();
            // Reset to false, then set to true below if any listed job is Active or Waiting;
            // Failed jobs alone leave it false.
            TransferJobsActive = false;

            foreach (CopyState cs in m_ri.GetCopyStatus())
            {
                // Completed jobs are left out of the list; every other status, including Failed,
                // is shown.
                if (cs.JobStatus != JobStatus.Complete)
                {
                    transferFiles.Add(cs);

                    if (cs.JobStatus == JobStatus.Active || cs.JobStatus == JobStatus.Waiting)
                        TransferJobsActive = true;
                }

                // This reselection pass runs inside the loop over jobs, so it repeats after each
                // job is added and can match rows that were added on earlier passes. If
                // GetCopyStatus returns no jobs, it does not run at all.
                foreach (CopyState cs2 in csList)
                {
                    for (int i = 0; i < filesTransferStatusTable.Items.Count; ++i)
                    {   
                        CopyState temp = filesTransferStatusTable.Items.GetItemAt(i) as CopyState;

                        // If they have the same name and TiVo Id then they are the same
                        // and we should keep it selected.
                        if (cs2.Juid == temp.Juid && cs2.TivoUid == temp.TivoUid)
                        {
                            filesTransferStatusTable.SelectedItems.Add(temp);
                            break;
                        }
                    }
                }
            }
        }
 
        private void filesTransferStatusTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (filesTransferStatusTable.SelectedItems.Count <= 0)
            {
                CancelTransferButton.IsEnabled = false;
                TransferRetryButton.IsEnabled = false;
                CancelTransferButton.ToolTip = null;
                TransferRetryButton.ToolTip = null;
                transferDetailsPanel.DepopulateDetailsWindow();
            }
            else
            {
                CopyState cs = filesTransferStatusTable.SelectedItem as CopyState;
                // Shows the file and error message of the primary selected job only.
                transferDetailsPanel.PopulateDetailsWindow(cs.File, cs.ErrorMessage);

                CancelTransferButton.IsEnabled = true;
                TransferRetryButton.IsEnabled = true;
                TransferRetryButton.ToolTip = TivoConsoleAddIn.Properties.Resources.retryButtonDefaultToolTip;
                CancelTransferButton.ToolTip = TivoConsoleAddIn.Properties.Resources.cancelButtonDefaultToolTip;

                // Retry stays enabled only if every selected job is Failed. Cancel stays
                // enabled only if every selected job is Active, Waiting or Failed. For
                // example, one active job plus one failed job leaves Cancel on and Retry off.
                foreach (CopyState cs2 in filesTransferStatusTable.SelectedItems)
                {
                    if (cs2.JobStatus == JobStatus.Active || cs2.JobStatus == JobStatus.Waiting)
                    {
                        TransferRetryButton.IsEnabled = false;
                        TransferRetryButton.ToolTip = TivoConsoleAddIn.Properties.Resources.retryButtonDisabledToolTip;
                    }
                    else if (cs2.JobStatus != JobStatus.Failed)
                    {
                        CancelTransferButton.IsEnabled = false;
                        CancelTransferButton.ToolTip = TivoConsoleAddIn.Properties.Resources.cancelButtonDisabledToolTip;
                        TransferRetryButton.IsEnabled = false;
                        TransferRetryButton.ToolTip = TivoConsoleAddIn.Properties.Resources.retryButtonDisabledToolTip;
                    }
                }
            }
        }

        /// <summary>
        /// Retry cancels each selected job and queues its file again. The file is read before the
        /// cancel call so that the same recording is copied again.
        /// </summary>
        private void TransferRetryButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (CopyState cs in filesTransferStatusTable.SelectedItems)
                {
                    var file = cs.File;
                    // An exception here or in CopyFile stops the loop for the remaining selected
                    // jobs and is swallowed.
                    m_ri.CancelCopy(cs.Juid, cs.TivoUid);
                    m_ri.CopyFile(file);
                }
            }
            catch (Exception)
            {
            }

            // Update the files now so the new transfers appear
            TimerClock.Interval = new TimeSpan(0, 0, 1);

        }

        private void CancelTransferButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                foreach (CopyState cs in filesTransferStatusTable.SelectedItems)
                {
                    // Each job is identified to the interface by its Juid together with the DVR's
                    // TivoUid.
                    m_ri.CancelCopy(cs.Juid, cs.TivoUid);
                }
            }
            catch (Exception)
            {
            }

            // Update the files now so the new status appears
            TimerClock.Interval = new TimeSpan(0, 0, 1);
        }

        /* LOCAL FILES CODE *******************************************************/

        public ObservableCollection<LocalFile> LocalFiles
        {
            get { return localFiles; }
        }

        private void UpdateLocalFiles()
        {
            try
            {
                // Remember selected items
                LocalFile[] lfList = null;

                // The selection is kept only when something is selected; a null array skips the
                // reselection step below.
                if (filesOnServerTable.SelectedItems.Count > 0)
                {
                    lfList = new LocalFile[filesOnServerTable.SelectedItems.Count];
                    filesOnServerTable.SelectedItems.CopyTo(lfList, 0);
                }

                // The list is cleared before the query, so if GetTransferredShows reports an error
                // the early return leaves it empty until the next successful refresh.
                localFiles.Clear();

                TivoError err;
                var response = m_ri.GetTransferredShows(out err);

                if (err != TivoError.NoError)
                {
                    return;
                }

                foreach (LocalFile localFileEntry in response)
                {
                    localFiles.Add(localFileEntry);
                }

                if (lfList != null)
                {
                    foreach (LocalFile lf in lfList)
                    {
                        for (int i = 0; i < filesOnServerTable.Items.Count; ++i)
                        {
                            LocalFile temp = filesOnServerTable.Items.GetItemAt(i) as LocalFile;

                            // If these file paths match then they are the same.
                            if (lf.FileName == temp.FileName)
                            {
                                filesOnServerTable.SelectedItems.Add(temp);
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        private void filesOnServerTable_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The button state depends on whether there is a primary selected item, not on the
            // selection count.
            LocalFile file = filesOnServerTable.SelectedItem as LocalFile;

            if (file != null)
            {
                detailsPanel.PopulateDetailsWindow(file);
                DeleteFileButton.IsEnabled = true;
            }
            else
            {
                DeleteFileButton.IsEnabled = false;
                detailsPanel.DepopulateDetailsWindow();
            }
        }

        private void DeleteFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is deleted unless the user answers Yes.
            if (MessageBoxResult.Yes == MessageBox.Show(Properties.Resources.deletePromptQuestion,
                                                         Properties.Resources.deleteButtonText, MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                try
                {
                    TivoError err;
                    foreach (LocalFile file in filesOnServerTable.SelectedItems)
                    {
                        // The per-file error code is ignored; an exception stops the loop at that
                        // file, and the rows already removed stay deleted.
                        m_ri.DeleteFile(file.LocalPath, out err);
                    }
                }
                catch (Exception)
                {
                }

                // Update the files now so the new edit appears
                TimerClock.Interval = new TimeSpan(0, 0, 1);
            }
        }
        
        protected void OnPropertyChanged(string name)
        {
            // The handler is copied to a local variable so that a handler removed between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        // Help button in upper right corner
        private void helpIcon_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Build the URI
            System.UriBuilder uriBuilder = new System.UriBuilder();
            // This builds an http URL whose host is the local machine name and whose path is a
            // help page served by that machine. The URL is passed to the WHSConsole service rather
            // than opened directly.
            uriBuilder.Scheme = "http";
            uriBuilder.Host = System.Environment.MachineName;
            uriBuilder.Path = "/HPMSS_TivoExtenderGuide/en/HPMSS_TivoExtenderGuide.htm";

            // Call the WHSConsole Service to open the URL
            WHSConsoleService.WHSConsole remote = new WHSConsoleService.WHSConsole();
            remote.OpenUrl(uriBuilder.Uri.ToString());
        }
    }
}
