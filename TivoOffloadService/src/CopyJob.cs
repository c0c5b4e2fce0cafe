/*
 * Downloads one recorded show from a TiVo over HTTP into a temporary file, then moves it to its
 * destination, reporting each status change to a JobQueue. The constructor fills a CopyState with
 * the source URL, a unique enqueue time and a destination that does not clash with an existing
 * file. PerformCopy, given the TivoNode holding the show, updates the URL host if the unit's
 * address changed, authenticates with digest credentials and a session cookie, and streams the
 * body in chunks. It then maps each failure to a job status and error code. The abort flag is
 * polled by the copy loop and by the wait before the move, so a running job stops between chunks.
 * CompareTo supplies the queue's ordering.
 */
using System;
using System.Timers;
using System.IO;
using System.Net;
using System.ComponentModel;
using System.Threading;
using System.Collections.Generic;
using HPCommon;

namespace TivoOffloadService
{
    /// <summary>
    /// IComparable lets a sorted collection order jobs; CompareTo below gives the key order.
    /// </summary>
    public class CopyJob : IComparable
    {
        /// <summary>
        /// Query parameter that asks the TiVo for the recording in this video format; the
        /// constructor appends it unless the source path already ends with it.
        /// </summary>
        private const String VIDEO_FORMAT = "&Format=video/x-tivo-mpeg";
        public static int JOB_STATUS_POLLING_FREQ = 3000;
        /// <summary>
        /// Total milliseconds MoveCopiedFile may spend waiting for the temp file, split into
        /// MAX_FAILS sleeps: 10000 / 10 = 1000 ms per check.
        /// </summary>
        public static int MOVE_TEMP_FILE_WAIT_TIME = 10000;

        /// <summary>
        /// Bytes read from the response and written to the temp file per loop pass.
        /// </summary>
        public const int CHUNK_SIZE = 8192;

        /// <summary>
        /// Also caps the number of availability checks MoveCopiedFile makes before it tries the
        /// move anyway.
        /// </summary>
        public const int MAX_FAILS = 10;
        /// <summary>
        /// JobQueue counts a job's tries here and fails the job after MAX_FAILS of them.
        /// </summary>
        private int m_failCount;
        public int FailCount
        {
            get { return m_failCount; }
            set { m_failCount = value; }
        }

        /// <summary>
        /// Every status change PerformCopy makes goes through this queue, so it must be set before
        /// PerformCopy runs; the one-argument constructor leaves it null until Queue is assigned.
        /// </summary>
        protected JobQueue m_jobQueue;

        /// <summary>
        /// Holds all per-job data; most properties here simply read or write it.
        /// </summary>
        protected TivoCommon.CopyState m_jobState = new TivoCommon.CopyState();

        protected BackgroundWorker m_waitWorker;
        private HpAppLog log = new HpAppLog(TivoCommon.TivoCommon.GetServiceName());

        /// <summary>
        /// Set by Abort or AbortJob and polled by the download loop and the move wait; nothing
        /// clears it.
        /// </summary>
        private bool m_abortFlag = false;
        //The one-argument constructor
        public CopyJob(TivoCommon.RemoteFile file)
            : this(null, file)
        {
        }

        //Another constructor
        public CopyJob(JobQueue queue, TivoCommon.RemoteFile file)
        {
            // Any exception is logged and swallowed, so a job can come out only partly filled, for
            // example with no destination path if CheckFileName throws.
            try
            {
                m_jobState.File = file;
                m_jobQueue = queue;

                // Prevents appending the format twice when the path already carries it.
                if (!m_jobState.SourcePath.EndsWith(VIDEO_FORMAT))
                {
                    m_jobState.SourcePath += VIDEO_FORMAT;
                }

                m_jobState.JobStatus = TivoCommon.JobStatus.Waiting;
                m_jobState.ErrorCode = TivoCommon.TivoError.NoError;

                // GetTimeStamp keeps enqueue times distinct and increasing even for jobs made in
                // the same tick, which CompareTo relies on as a tiebreaker.
                m_jobState.TimeEnqueued = GetTimeStamp();

                // Checks for an existing file only now; MoveCopiedFile checks again at move time,
                // since a file with that name can appear during the download.
                m_jobState.DestinationPath = CheckFileName(file.ProposedDestination);
            }
            catch (Exception ex)
            {
                log.Error("Failed to construct valid Copy Job.", ex);
            }
        }

        /// <summary>
        /// Shared by all jobs; holds the last value GetTimeStamp handed out.
        /// </summary>
        private static long lastTimestamp = DateTime.Now.Ticks;
        /// <summary>
        /// Returns the current tick count, or one more than the last result if the clock hasn't
        /// moved past it. Two calls at tick 500 return 500, then 501, and a third call still at 500
        /// returns 502. A clock that steps back also just increments.
        /// </summary>
        private static long GetTimeStamp()
        {
            long original = DateTime.Now.Ticks;
            if (lastTimestamp < original)
            {
                lastTimestamp = original;
            }
            else
            {
                lastTimestamp++;
            }
            return lastTimestamp;
        }

        /// <summary>
        /// Only raises the flag; a running copy notices it at its next chunk or wait step.
        /// </summary>
        public void AbortJob()
        {
            m_abortFlag = true;
        }
        public TivoCommon.CopyState State
        {
            get
            {
                return m_jobState;
            }
        }

        public bool IsAborting
        {
            get
            {
                return m_abortFlag;
            }
        }

        public void Abort()
        {
            m_abortFlag = true;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. On success, status goes Active, then Complete
        /// or Failed depending on the move. A 503 or a missing HTTP reply leaves the job Waiting so
        /// the queue can retry it, and other errors mark it Failed. An aborted download deletes its
        /// temp file and sets no further status.
        /// </summary>
        public virtual void PerformCopy(TivoNode n)
        {
            bool copySuccessful = false;
            // SourcePath already carries the format query added by the constructor.
            Uri sourceURI = new Uri(this.State.SourcePath);
            string sourceHost = sourceURI.Host;

            //Update URI if machine moved
            if (!sourceHost.Equals(n.ip.ToString()) && !sourceHost.Equals(n.name)) {
                // Reached when the URL's host matches neither the node's current IP nor its name;
                // the rewritten URL is stored in State, so later tries start from the new address.
                string oldSource = sourceURI.ToString();
                // Only the host part is replaced; the path and query stay as they were.
                string newSource = new UriBuilder(sourceURI) { Host = n.ip.ToString() }.Uri.AbsoluteUri;
                this.State.SourcePath = newSource;
                sourceURI = new Uri(newSource);
                log.Debug("Tivo may have moved, updating source URL to" + State.SourcePath);
            }

            // The request is created here but not sent until the credentials and cookie below are
            // attached.
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(sourceURI);
            HttpWebResponse resp = null;
            BinaryReader rd = null;
            BinaryWriter wt = null;

            //Setup authentication
            CredentialCache cache = new CredentialCache();
            // Registered for SourcePath after any host rewrite, so the digest credentials match
            // the URI that is actually requested; the user name and key come from shared
            // TivoCommon settings.
            cache.Add(new Uri(this.State.SourcePath), "Digest", new NetworkCredential(TivoCommon.TivoCommon.tivoUserName, TivoCommon.TivoCommon.mak));
            req.Credentials = cache;

            // The recorder needs a current session cookie as well as the digest login; CheckMAK is
            // called once to renew it, and if that fails the job is marked failed as offline
            // rather than sending a request that cannot succeed. Expired compares the expiry in
            // local time and keeps a cookie without an expiry date for the session.
            if (n.sidCookie == null || n.sidCookie.Expired)
            {
                // The third flag in this message tests Expires > UtcNow, so it logs true when the
                // cookie is still in date.
                log.Debug("No cookies for node or it is expired.  Calling CheckMAK to update cookie. " + (n.sidCookie == null) + " - " + (n.sidCookie != null && n.sidCookie.Expired) + " - " + (n.sidCookie != null && n.sidCookie.Expires > DateTime.UtcNow));
                n.CheckMAK();
                if (n.sidCookie == null || n.sidCookie.Expired)
                {
                    log.Error("Failed to get session ID, download failed." + (n.sidCookie == null) + " - " + (n.sidCookie != null && n.sidCookie.Expired) + " - " + (n.sidCookie != null && n.sidCookie.Expires > DateTime.UtcNow));
                    m_jobQueue.ChangeJobStatus(this, TivoCommon.JobStatus.Failed);
                    m_jobState.ErrorCode = TivoCommon.TivoError.TivoOffline;
                    return;
                }
            }

            //Setup cookies
            CookieContainer cookies = new CookieContainer();
            // The container holds only this node's session cookie, renewed above if it was missing
            // or expired.
            cookies.Add(n.sidCookie);
            req.CookieContainer = cookies;
            try
            {
                // GetResponse throws a WebException for error statuses such as 401, 403 and 503,
                // so those cases are handled in the catch block rather than here.
                resp = (HttpWebResponse)req.GetResponse();
                
                // Only 200 counts as a download; any other status that doesn't throw goes to the
                // else branch as TivoOffline.
                if (resp != null && resp.StatusCode == HttpStatusCode.OK)
                {
                    m_jobQueue.ChangeJobStatus(this, TivoCommon.JobStatus.Active);
                    m_jobState.ErrorCode = TivoCommon.TivoError.NoError;
                    //Create file from response stream
                    string name = Path.GetRandomFileName();

                    // A random name inside the application folder gives each download its own temp
                    // file; it is stored in State so the cleanup, the move and ToString can find
                    // it.
                    State.tempLocation = TivoCommon.TivoCommon.APP_FOLDER + "\\" + name;
                    log.Debug("Downloading from: "+State.SourcePath+" to: "+State.tempLocation);
                    rd = new BinaryReader(resp.GetResponseStream());
                    wt = new BinaryWriter(File.Create(State.tempLocation));
                    byte[] chunk = new byte[CHUNK_SIZE];
                    // The loop below ends when Read returns 0 at end of stream or when the abort
                    // flag is seen, so an abort takes effect within one chunk of at most
                    // CHUNK_SIZE bytes.
                    int numBytesRead = 0;
                    //Make sure our job status hasn't been changed to Aborted (not in the job queue any longer)
                    while ((numBytesRead = rd.Read(chunk, 0, CHUNK_SIZE)) > 0 && !IsAborting)
                    {
                        wt.Write(chunk, 0, numBytesRead);
                    }
                    // After an abort, copySuccessful stays false, so the finally block deletes the
                    // partial file instead of moving it.
                    if (!IsAborting)
                    {
                        wt.Flush();
                        copySuccessful = true;
                    }
                }
                else//resp came back null, show is probably not available
                {
                    m_jobState.ErrorCode = TivoCommon.TivoError.TivoOffline;
                    m_jobQueue.ChangeJobStatus(this, TivoCommon.JobStatus.Failed);
                    log.Error("Request to " + SourcePath + " got no response.");
                    return;
                }
            }
            catch (Exception ex)
            {
                //Check if our error was 401 unauthorized
                if (ex.GetType() == typeof(WebException))
                {
                        // The type check is exact, so only a WebException itself reaches this
                        // branch. Response holds the server's error reply when there was one, and
                        // is null when no HTTP reply arrived, such as a refused connection.
                        HttpWebResponse myResponse = (HttpWebResponse)((WebException)ex).Response;
                        // Closed in the finally below, like a response that succeeded.
                        resp = myResponse;
                        if (myResponse != null)
                        {
                            if(myResponse.StatusCode==HttpStatusCode.Unauthorized)
                                {
                                    m_jobQueue.ChangeJobStatus(this,TivoCommon.JobStatus.Failed);
                                    m_jobState.ErrorCode = TivoCommon.TivoError.Unauthorized;
                                    log.Error("Download exception for: " + State.SourcePath + " failed.\nUnauthorized access, check your Media Access Key");
                                    return;
                                }
                                else if(myResponse.StatusCode==HttpStatusCode.ServiceUnavailable)
                                {
                                    m_jobState.ErrorCode = TivoCommon.TivoError.ServiceUnavailable;
                                    //It's possible that the TiVo is offline, in which case we retry, up to ten times
                                    m_jobQueue.ChangeJobStatus(this, TivoCommon.JobStatus.Waiting);
                                    log.Debug("Tivo at "+n.ip+" ("+n.name+") is 503 (service unavailable)\n");
                                    return;
                                }
                                else if(myResponse.StatusCode==HttpStatusCode.Forbidden)
                                {
                                    m_jobState.ErrorCode = TivoCommon.TivoError.Forbidden;
                                    m_jobQueue.ChangeJobStatus(this, TivoCommon.JobStatus.Failed);
                                    log.Debug("Show " + m_jobState.FullTitle + " is 403 (forbidden) - show is copy protected, yarr!\n");
                                    return;
                                }
                                else//Failed due to some httpwebrequest error
                                {
                                    m_jobQueue.ChangeJobStatus(this, TivoCommon.JobStatus.Failed);
                                    m_jobState.ErrorCode = TivoCommon.TivoError.GeneralDownloadError;
                                    log.Error("Download exception for: " + State.SourcePath + "\nReturned status " + myResponse.StatusCode);
                                return;
                                }
                            
                        }
                        else //Response null, host could be offline
                        {
                            // Waiting rather than Failed lets the queue try the job again later.
                            m_jobState.ErrorCode = TivoCommon.TivoError.TivoOffline;
                            m_jobQueue.ChangeJobStatus(this, TivoCommon.JobStatus.Waiting);
                            //Node is probably offline, so poll again, up to ten times
                            log.Info("Tivo at "+n.ip+" ("+n.name+") is not online.\n");
                            return;
                        }

                }
                else//Something else went wrong never fear, some catchall handler is here
                {
                    // This branch goes through the Status setter, which reaches the queue only
                    // when one is set; the other branches call the queue directly.
                    this.Status = TivoCommon.JobStatus.Failed;
                    log.Error("Download exception for: " + State.SourcePath + " failed due to a non-web exception", ex);
                    m_jobState.ErrorCode = TivoCommon.TivoError.GeneralDownloadError;
                    return;
                }
            }
            finally
            {
                // The writer is closed before the delete because the file cannot be removed while
                // its handle is still open.
                if (wt != null)
                {
                    wt.Close();
                    if (IsAborting)
                    {
                        File.Delete(State.tempLocation);
                    }
                }

                if (rd != null)
                {
                    rd.Close();
                }

                if (resp != null)
                {
                    resp.Close();
                }

                //Ok, the download worked. move it to the proper location
                if (copySuccessful)
                {
                    // Runs after all streams are closed above, so the temp file is no longer held
                    // open when MoveCopiedFile checks and moves it. The finally block also runs
                    // after the early returns, but copySuccessful is true only on the
                    // completed-download path.
                    if (MoveCopiedFile(State.tempLocation, State.DestinationPath))
                    {
                        Status = TivoCommon.JobStatus.Complete;
                    }
                    else
                    {//Change status to failed
                        Status = TivoCommon.JobStatus.Failed;
                    }
                }

            }

        }

        public JobQueue Queue
        {
            get
            {
                return m_jobQueue;
            }
            set
            {
                m_jobQueue = value;
            }
        }
        //Pass the ChangeStatus calls to JobQueue (which will get status changes from the copy function here)
        public TivoCommon.JobStatus Status
        {
            get
            {
                return m_jobState.JobStatus;
            }
            set
            {
                // With no queue the setter does nothing and the getter keeps returning the old
                // state; UpdateStatusOutOfQueue writes the state directly instead.
                if (m_jobQueue != null)
                {
                    m_jobQueue.ChangeJobStatus(this, value);
                }
            }
        }

        //For setting the job status before it's in the worker queue (in CopyJobItem contructor)
        internal void UpdateStatusOutOfQueue(TivoCommon.JobStatus newStatus)
        {
            m_jobState.JobStatus = newStatus;
        }

        internal void UpdateStatusOutOfQueue(String newStatus)
        {
            UpdateStatusOutOfQueue(StatusFromString(newStatus));
        }

        /// <summary>
        /// Matching ignores case through ToUpper. Null, empty and unknown strings all give Waiting:
        /// "complete" gives Complete, while "paused" gives Waiting.
        /// </summary>
        public static TivoCommon.JobStatus StatusFromString(String s)
        {
            if (String.IsNullOrEmpty(s))
            {
                return TivoCommon.JobStatus.Waiting;
            }
            else
            {
                s = s.ToUpper(); //case insensitive comparison
                if (s == "WAITING")
                {
                    return TivoCommon.JobStatus.Waiting;
                }
                else if (s == "ACTIVE")
                {
                    return TivoCommon.JobStatus.Active;
                }
                else if (s == "COMPLETE")
                {
                    return TivoCommon.JobStatus.Complete;
                }
                else if (s == "FAILED")
                {
                    return TivoCommon.JobStatus.Failed;
                }
                else
                {
                    return TivoCommon.JobStatus.Waiting;
                }
            }
        }

        public TivoCommon.TivoError ErrorCode
        {
            get
            {
                return m_jobState.ErrorCode;
            }
            set
            {
                m_jobState.ErrorCode = value;
            }
        }
        public string SourcePath
        {
            get
            {
                return m_jobState.SourcePath;
            }
        }
        public string DestinationPath
        {
            get
            {
                return m_jobState.DestinationPath;
            }
        }
        public decimal CompletionPercent
        {
            get
            {
                return m_jobState.GetPercentComplete();
            }
        }

        /// <summary>
        /// The setter lets a caller restore a saved enqueue time in place of the one set at
        /// construction.
        /// </summary>
        public long TimeEnqueued
        {
            get
            {
                return m_jobState.TimeEnqueued;
            }
            set
            {
                m_jobState.TimeEnqueued = value;
            }
        }


        /// <summary>
        /// Orders by TivoUid descending, then JobStatus ascending, then TimeEnqueued descending so
        /// newer jobs sort first, then SourcePath ascending. For two jobs on the same TiVo with the
        /// same status, enqueued at ticks 100 and 200, the one at 200 sorts first. Any other
        /// argument type throws ArgumentException.
        /// </summary>
        public int CompareTo(Object other)
        {
            if (other is CopyJob)
            {
                CopyJob castOther = (CopyJob)other;

                if (this.State.TivoUid != castOther.State.TivoUid)
                {
                    return castOther.State.TivoUid.CompareTo(this.State.TivoUid);
                }
                else if (this.State.JobStatus != castOther.State.JobStatus)
                {
                    return this.State.JobStatus.CompareTo(castOther.State.JobStatus);
                }
                else if (this.State.TimeEnqueued != castOther.State.TimeEnqueued)
                {
                    return castOther.State.TimeEnqueued.CompareTo(this.State.TimeEnqueued);
                }
                else
                {
                    return this.State.SourcePath.CompareTo(castOther.State.SourcePath);
                }

            }
            else
            {
                throw new ArgumentException("Object is not available for personal calls.");
            }


        }


        /// <summary>
        /// Uses ordinal string equality. Because the constructor can randomize DestinationPath when
        /// the proposed file already exists, two jobs built for the same show may not match.
        /// </summary>
        public bool IsSameAs(CopyJob other)
        {
            return this.State.SourcePath == other.State.SourcePath && this.State.DestinationPath == other.State.DestinationPath;
        }

        /// <summary>
        /// Returns true only if the file can be opened for reading and its whole length locked; any
        /// exception, such as a missing file or another process's lock, gives false.
        /// </summary>
        public static bool IsFileAvailable(String filePath)
        {
            FileInfo fileInfo = null;
            FileStream stream = null;
            try
            {
                fileInfo = new FileInfo(filePath);
                stream = fileInfo.OpenRead();
                // Lock throws if another process holds a lock on any part of the range, which
                // turns into a false result.
                stream.Lock(0, stream.Length);
                // file is not locked
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Errors while unlocking or closing are swallowed so they cannot replace the value
                // already being returned.
                try
                {
                    if (stream != null)
                    {
                        stream.Unlock(0, stream.Length);
                        stream.Close();
                        stream.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        /// Returns true after a successful move. On an exception it logs, sets ErrorCode to
        /// DestinationFileError and returns false; PerformCopy then marks the job Failed.
        /// </summary>
        public bool MoveCopiedFile(String strSource, String strDestination)
        {
            FileInfo fi = null;
            FileInfo destinationInfo = null;
            try
            {
                fi = new FileInfo(strSource);
                destinationInfo = new FileInfo(strDestination);
                //check to see if destination already exists
                if (destinationInfo.Exists)
                {
                    // The destination is checked again here because a file may have appeared since
                    // the constructor chose the path.
                    destinationInfo = new FileInfo(CheckFileName(strDestination));
                    log.Debug("Destination already exists, randomizing the file name a bit, new name is " + destinationInfo);
                }
                
                //Check if destination directory exists (does nothing if it already exists). This will fix if dir was deleted after disk open
                String destDir = destinationInfo.DirectoryName;
                // Recreates the destination folder if it was removed while the download ran.
                if (!Directory.Exists(destDir))
                {
                    log.Warn("Destination directory " + destDir + " no longer exists, will attempt to re-create it");
                    Directory.CreateDirectory(destDir);
                }

                //wait for the file to be completely ready
                for (int waits = 0; waits < MAX_FAILS; waits++)
                {
                    // An abort during the wait returns false without setting an error code.
                    if (IsAborting)
                    {
                        return false;
                    }
                    else if (IsFileAvailable(fi.FullName))
                    {
                        break;
                    }

                    // After MAX_FAILS checks the loop ends and the move is tried anyway; if the
                    // file is still locked, MoveTo throws and the catch reports
                    // DestinationFileError.
                    Thread.Sleep(MOVE_TEMP_FILE_WAIT_TIME / MAX_FAILS);
                }

                string path = destinationInfo.FullName;
                fi.MoveTo(path);
                return true;
            }
            catch (Exception ex)
            {
                log.Error("Failed to copy downloaded file from "+strSource+" to "+strDestination+"\n"+ex.Message);
                ErrorCode = TivoCommon.TivoError.DestinationFileError;
                return false;
            }
        }
        /// <summary>
        /// Multi-line summary for logs; the error code is included only when it is not NoError.
        /// </summary>
        public override string ToString()
        {
            String s = "Title: " + State.Title + "\n" +
                            "URL: " + State.SourcePath + "\n" +
                            "Progress: " + State.GetPercentComplete() + "%\n";
            s += "Status: " + State.JobStatus.ToString();
            if (State.ErrorCode != TivoCommon.TivoError.NoError)
            {
                s += "Error Code: " + State.ErrorCode.ToString();
            }
            s += "\n" +
                "Temp Path: " + State.tempLocation + "\n" +
                "Final Path: " + State.DestinationPath;
            return s;
        }

        /// <summary>
        /// Generates a randomized filename for the proposedDestination if there already exists a file with that filename already.
        /// If no such file exists, proposedDestination will be returned as-is.
        /// </summary>
        /// <param name="proposedDestination"></param>
        /// <returns></returns>
        public String CheckFileName(String proposedDestination)
        {
            // The random text is inserted before the file name's extension, and the folder part
            // is left as it is.
            if (File.Exists(proposedDestination))
            {
                // GetRandomFileName returns an 8.3 name, so removing the dot leaves 11 random
                // characters. For example, Show.TiVo becomes Show followed by those characters and
                // then .TiVo, in the same folder. The new name is not itself checked for
                // existence.
                var randomFileName = Path.GetRandomFileName().Replace(".", "");
                String randomDestination = Path.Combine(Path.GetDirectoryName(proposedDestination), Path.GetFileNameWithoutExtension(proposedDestination) + randomFileName + Path.GetExtension(proposedDestination));
                log.Debug("" + proposedDestination + " already exists, using this instead: " + randomDestination);
                return randomDestination;
            }

            return proposedDestination;
        }
    }
      
}
