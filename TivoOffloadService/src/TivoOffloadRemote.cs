using System;
using System.Collections.Generic;

using TivoCommon;

namespace TivoOffloadService
{
    //This class provides remoted method calls to access data in the service
    public class TivoOffloadRemote : MarshalByRefObject, RemoteInterface
    {
        /// <summary>
        /// One log instance per remote object; every call made through this object writes under the
        /// service name.
        /// </summary>
        private HPCommon.HpAppLog log =
            new HPCommon.HpAppLog(TivoCommon.TivoCommon.GetServiceName());
        /* Methods Accessible from Remote Client (UI, CLI)
         * Returns a list of TivoDvr objects which hold
         * the identifying information of all TiVos on the network
         * */
        public List<TivoDvr> GetTivos()
        {
            // A fresh list is built on every call, so callers never hold the node list itself.
            List<TivoDvr> tivoDvrs = new List<TivoDvr>();
            //foreach TivoNode we create a new TivoDVR object
            foreach (TivoNode tn in TivoNodeListManager.GetInstance().GetNodes())
            {
                //we only return the device type in compatibility mode after authentication..
                //see TivoLIB CheckMAK() - GetDeviceSetupMode()
                if (tn.platform == TivoNode.TivoPlatformType.TIVO)
                {
                    // Only TiVo nodes are exposed; any other platform is skipped silently.
                    TivoDvr tvr = new TivoDvr();
                    //populate the TiVo object with relevant information
                    tvr.Id = tn.identity;
                    tvr.Name = tn.name;
                    tvr.SetIP(tn.ip);
                    //add to list of DVRs to return
                    tivoDvrs.Add(tvr);
                }
            }//end foreach
            return tivoDvrs;
        }
        /*
         * Returns the list of NowPlaying shows from the specified TiVo
         * In case of a not found tivoid, an empty list will be returned and
         * the error variable will be set
         * */
        public List<RemoteFile> GetNowPlaying(string tivoId, out TivoError error)
        {
            // Callers always get a non-null list; the error code tells an empty result apart from
            // a failure.
            error = TivoError.NoError;
            //do some basic sanity checks
            if (tivoId == null || tivoId.Equals(string.Empty))
            {
                error = TivoError.InvalidArgumentError;
                log.Error("GetNowPlaying list cannot be called with null or empty argument.");
                return new List<RemoteFile>();
            }

            //traverse the list of nodes to find what we want
            List<TivoNode> nodes = TivoNodeListManager.GetInstance().GetNodes();
            // The match is exact and case-sensitive on identity; with duplicate identities the
            // first node wins.
            TivoNode result = nodes.Find(
                delegate(TivoNode node)
                {
                    return (node.identity == tivoId);
                });
            //return what the node has of its NowPlaying list
            if (result != null)
                return result.NowPlaying;
            else
            {
                // An unknown TiVo id is reported as GeneralError rather than InvalidArgumentError.
                error = TivoError.GeneralError;
                log.Error("Tivo node with identity = " + tivoId
                    + " was not found!");
                return new List<RemoteFile>();
            }// end else TivoNode not found
        }
        //returns the list of shows that have been transferred to the server
        public List<LocalFile> GetTransferredShows(out TivoError error)
        {
            error = TivoError.NoError;
            // The error set above is overwritten by whatever the file manager reports.
            return TivoFileManager.GetInstance().GetFileList(out error);
        }

        public string GetOutputDir()
        {
            return TivoCommon.TivoCommon.outputDir;
        }

        public void SetMAK(string mak)
        {
            // A null mak throws here; an unchanged mak skips the whole refresh chain below.
            if (!mak.Equals(TivoCommon.TivoCommon.mak))
            {
                // The in-memory key is updated first so nodes notified below read the new value.
                TivoCommon.TivoCommon.mak = mak;
                TivoUtilities.SetMAKInRegistry(mak);
                // Refresh makes the next IsMAKValid call re-check against a node instead of
                // trusting the old state.
                TivoOffloadService.GetInstance().makState = MAKState.Refresh;
                TivoNodeListManager.GetInstance().SendUpdateMakToNodes();
                TivoUtilities.UpdateSharedMak(mak);
                // The MAK has changed.  Kick off a scan to re-get the shows with the new MAK.
                TivoFileManager.GetInstance().ForceScanOnNextRequest();
            }
        }

        public bool IsMAKSet()
        {
            // This reads the stored (encrypted) registry value, so only presence is tested, not
            // whether it decrypts.
            string mak = HPCommon.RegistryHelper.GetStringValue(
                "Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload",
                "MediaAccessKey", null);
            return ((mak != null) && (mak.Length > 0));
        }

        public string GetMAK()
        {
            // Returns the encrypted form as stored, or null when absent; it is not decrypted here.
            return HPCommon.RegistryHelper.GetStringValue(
                "Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload",
                "MediaAccessKey", null);
        }

        //returns a RemoteFile object, which identifies the
        //NowPlaying element (if it exists)
        private RemoteFile GetNowPlayingEntry(string tivoId, string showId)
        {
            // Returns null both for an unknown TiVo and for a list not yet fetched; both cases are
            // logged.
            TivoNode tn = TivoNodeListManager.GetInstance().FindNode(tivoId);
            if (tn == null)
            {
                log.Error("GetNowPlayingEntry: Tivo with ID "
                    + tivoId + " was not found!");
                return null;
            }
            if (tn.NowPlaying == null)
            {
                log.Error("Nowplaying list for Tivo with ID "
                    + tn.identity + " has not yet been retrieved.");
                return null;
            }//end if the node's NowPlaying queue was never filled
            // Null is also returned when the show id is not in the list.
            return tn.NowPlaying.Find(
                delegate(RemoteFile np)
                {
                    return (np.UniqueId == showId);
                });
        }
        //attempt to initiate the copy of the show from the tivo to the server
        //return false if failed;  additional information will be available in the log
        //This function is deprecated and only kept for the benefit of the CLI interface.
        //UI should be using CopyFile (TivoCommon.RemoteFile file) overload!!!
        [Obsolete("This should only be used by the CLI!")]
        public bool CopyFile(string tivoId, string showId)
        {
            //try to find the show in the nowPlaying queue
            RemoteFile rf = GetNowPlayingEntry(tivoId, showId);
            // False covers every lookup failure; details only appear in the log.
            if (rf != null)
            {
                log.Debug("Initiating copy from URL: " + rf.ContentUrl
                    + "\nTitle: " + rf.Title +
                    "\nSize: " + rf.Size);
                //copy the contents of the URL over and dump to file
                CopyJob newJob = new CopyJob(rf);
                // Duplicate active or waiting jobs are dropped by the queue, yet this still
                // returns true.
                TivoNodeListManager.GetInstance().EnqueueJob(newJob);
                return true;
            }
            return false;
        }

        public bool CopyFile(RemoteFile file)
        {
            if (file != null)
            {
                log.Debug("Initiating copy from URL: " + file.ContentUrl
                    + "\nTitle: " + file.Title +
                    "\nSize: " + file.Size);
                //copy the contents of the URL over and dump to file
                CopyJob newJob = new CopyJob(file);
                // As above, true means the job was handed to the queue, not that it was accepted
                // or will succeed.
                TivoNodeListManager.GetInstance().EnqueueJob(newJob);
                return true;
            }
            return false;
        }
        //Get a list of the shows currently being transferred
        public List<CopyState> GetCopyStatus()
        {
            List<CopyState> copyStates =
                TivoNodeListManager.GetInstance().GetAllJobStates();
            // Sorting by JobStatus groups jobs by their status value, ordered by its underlying
            // number.
            copyStates.Sort(
                delegate(CopyState c1, CopyState c2)
                {
                    return c1.JobStatus.CompareTo(c2.JobStatus);
                });
            return copyStates;
        }
        //stop an active transfer
        public void CancelCopy(string juid, string tivoId)
        {
            TivoNodeListManager.GetInstance().CancelCopyJob(juid, tivoId);
        }
        //erases a file from the local drive
        public void DeleteFile(string filePath, out TivoError error)
        {
            error = TivoError.NoError;

            try
            {
                // The path check comes first so nothing outside the output directory is ever
                // deleted.
                if (!IsInOutputDir(filePath))
                {
                    error = TivoError.InvalidArgumentError;
                    log.Error("Error while deleting file: "
                        + filePath + ".   File is not in the output directory.");
                    return;
                }
                System.IO.FileInfo fInfo =
                    new System.IO.FileInfo(filePath);
                if (fInfo.Exists)
                    fInfo.Delete();
                else
                {
                    error = TivoError.InvalidArgumentError;
                    log.Error("Error while deleting file: "
                        + filePath + ".   File not found.");
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a malformed path or locked file, is reported as
                // InvalidArgumentError.
                error = TivoError.InvalidArgumentError;
                log.Error("Error while deleting file: "
                    + filePath + "\n" + e.Message);
            }
        }
        //checks that the given path lies within the output directory
        private static bool IsInOutputDir(string filePath)
        {
            string baseDir = TivoCommon.TivoCommon.outputDir;
            // With no output directory set, the current directory is used as the base.
            if (string.IsNullOrEmpty(baseDir))
                baseDir = ".";
            string fullBase = System.IO.Path.GetFullPath(baseDir);
            string sep = System.IO.Path.DirectorySeparatorChar.ToString();
            // A trailing separator stops a sibling folder such as "out2" from matching a base of
            // "out".
            if (!fullBase.EndsWith(sep))
                fullBase += sep;
            string fullPath = System.IO.Path.GetFullPath(filePath);
            // Both paths are made full first, so ".." segments cannot escape the base; the
            // comparison ignores case.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
        //used to map the service state to IsMAKValid booleans
        private bool MAKStateToIsMakValid(MAKState ms)
        {
            // Refresh and Error count as valid here; only Invalid and Unknown give false.
            if(ms == MAKState.Invalid || ms == MAKState.Unknown)
            {
                return false;
            }
            return true;
        }

        public bool IsMAKValid()
        {
            TivoOffloadService svc = TivoOffloadService.GetInstance();
            // If the makState is Unknown, get it from a node.
            // If the makState is Refresh, force a re-check with a node.
            if (svc.makState == MAKState.Refresh || svc.makState == MAKState.Unknown)
            {
                // Only the first TiVo node is asked; with none, the state stays Refresh or Unknown.
                List<TivoNode> nodes = TivoNodeListManager.GetInstance().GetNodes();
                foreach (TivoNode node in nodes)
                {
                    if (node.platform == TivoNode.TivoPlatformType.TIVO)
                    {
                        svc.makState = node.CheckMAK();
                        log.Debug("Refresh Requested by UI, MAK State is " + svc.makState);
                        break;
                    }
                }
            }
            // Unknown stays false, but an unresolved Refresh is reported as valid.
            return MAKStateToIsMakValid(TivoOffloadService.GetInstance().makState);
        }
        public void RecordSeries(string seriesId, string seriesTitle)
        {
            log.Debug("Recording the series (" + seriesId + ") - " + seriesTitle);
            TivoSeriesManager sm = TivoSeriesManager.GetInstance();
            TivoSeries series = new TivoSeries(seriesId, seriesTitle);
            sm.RecordSeries(series);
        }
        public void CancelRecordSeries(string seriesId)
        {
            log.Debug("Cancel Recording the series (" + seriesId + ")");
            TivoSeriesManager sm = TivoSeriesManager.GetInstance();
            // The title is left empty because series equality also matches on id alone.
            TivoSeries series = new TivoSeries(seriesId, "");
            sm.CancelRecordSeries(series);
        }

        public bool IsSeriesBeingOffloaded(string seriesId, string seriesTitle)
        {
            TivoSeriesManager sm = TivoSeriesManager.GetInstance();
            TivoSeries series = new TivoSeries(seriesId, seriesTitle);
            return sm.IsSeriesBeingOffloaded(series);
        }
    }//end class
}//end namespace
