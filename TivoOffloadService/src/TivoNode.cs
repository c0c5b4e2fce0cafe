/*
 * Stands for one DVR found on the network and keeps its list of recordings current by polling it
 * over HTTPS with Digest credentials built from the shared user name and MAK. Initialize creates
 * the node's job queue and runs the first poll. Every poll re-arms one shared, one-shot timer,
 * with a delay picked from how the poll went; MakWasUpdated moves that timer to fire almost at
 * once, and Terminate stops it and blocks any further re-arming. Both HTTP calls add the device's
 * host to a static list used by a certificate check shared across the AppDomain. They send the
 * saved session cookie while it is still valid and replace it with any new one the device returns.
 * The job methods pass through to the queue only after Initialize has run.
 */
using System;
using System.Collections.Generic;
using System.Net;
using ZeroconfService;
using System.Web;
using System.Timers;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using HPCommon;
using TivoCommon;
using System.Threading;

namespace TivoOffloadService
{
    public class TivoNode
    {
        #region const and enums


        /// <summary>
        /// DecodePlatform matches these prefixes without the separator: "tcd/abc" gives TIVO,
        /// "pc/whs" gives PC, and anything else gives UNKNOWN.
        /// </summary>
        public const string PLATFORM_SEPARATOR = "/";
        public const string PLATFORM_TIVO = "tcd";
        public const string PLATFORM_PC_BEACON = "pc";
        public const string PLATFORM_DEFAULT = "pcwhs";


        public enum TivoPlatformType
        {
            TIVO,
            PC,
            UNKNOWN
        };


        public enum DiscoveryState
        {
            DISCOVERY_ONLINE,
            DISCOVERY_TIMEOUT,
            DISCOVERY_OFFLINE
        };

        #endregion

        #region private vars

        private HpAppLog log = new HpAppLog(TivoCommon.TivoCommon.GetServiceName());
        /// <summary>
        /// Created on first use by either MakWasUpdated or a poll, with AutoReset off so it fires
        /// once per Start; every access goes through timerLock.
        /// </summary>
        private System.Timers.Timer nowPlayingTimer;
        private readonly object timerLock = new object();
        /// <summary>
        /// Set only by Terminate, under timerLock, and checked by a poll before it re-arms the
        /// timer.
        /// </summary>
        private bool m_terminated = false;

        /// <summary>
        /// Replaced as a whole by each poll and left null when a poll fails; the NowPlaying getter
        /// turns that null into an empty list.
        /// </summary>
        private List<RemoteFile> m_nowPlaying = new List<RemoteFile>();

        private const string NowPlayingUrlFormat = @"https://{0}/TiVoConnect?Command=QueryContainer&Container=/NowPlaying&Recurse=Yes";
        private const string CheckMAKURLFormat = @"https://{0}/TiVoConnect?Command=QueryServer";
        private Cookie m_cookie;
        /// <summary>
        /// Static and shared by every node. Hosts are only ever added to it, and all access locks
        /// on the list itself.
        /// </summary>
        private static readonly List<string> deviceHosts = new List<string>();
        #endregion

        #region public vars
        public string swversion;
        public string[] services;
        public string name;
        public string identity;
        public string str_platform;
        public TivoPlatformType platform;
        public DiscoveryState discovery_state;
        public IPAddress ip;
        public DateTime lastcontact;
        /// <summary>
        /// Null until Initialize runs, so the job methods below do nothing or return empty results
        /// before that.
        /// </summary>
        private JobQueue m_jobQueue;
        #endregion

        #region constructors
        public TivoNode()
        {

        }

        /// <summary>
        /// Used by DecodePacket, which fills in the remaining fields from the packet.
        /// </summary>
        public TivoNode(IPAddress i, DateTime dt)
        {
            ip = i;
            lastcontact = dt;
        }


        #endregion

        #region public methods

        /// <summary>
        /// The queue is created first, and then the first poll runs on the caller's thread; that
        /// poll also creates and arms the timer.
        /// </summary>
        public void Initialize()
        {
            m_jobQueue = new JobQueue(this);
            m_jobQueue.Initialize();

            GetNowPlayingList();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Because the timer does not repeat, the next poll is
        /// scheduled only after this one has finished.
        /// </summary>
        private void NowPlayingTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            GetNowPlayingList();
        }

        /// <summary>
        /// A MAK was either updated or added, and we should start trying to find the now playing list
        /// </summary>
        public void MakWasUpdated()
        {
            log.Debug("Mak was updated.  Stopping the current timer and getting the now playing list.");
            // Stopping the timer and restarting it with a 1 ms interval makes the next poll run
            // right away instead of waiting out a delay of up to six hours. m_terminated is not
            // checked here, so a call made after Terminate still starts one poll, but that poll
            // does not re-arm the timer.
            lock (timerLock)
            {
                if (nowPlayingTimer != null)
                {
                    nowPlayingTimer.Enabled = false;
                    nowPlayingTimer.Stop();
                }
                else
                {
                    nowPlayingTimer = new System.Timers.Timer(1);
                    nowPlayingTimer.AutoReset = false;
                    nowPlayingTimer.Elapsed += new ElapsedEventHandler(NowPlayingTimer_Elapsed);
                }
                nowPlayingTimer.Interval = 1;
                nowPlayingTimer.Start();
            }
        }

        /// <summary>
        /// Delays are in milliseconds: 300000 (five minutes) after success, 21600000 (six hours)
        /// after a rejected MAK, and 60000 (one minute) after any other failure.
        /// </summary>
        private int GetTimerDelay(TivoError error)
        {
            switch (error)
            {
                case TivoError.NoError:
                    return (1000 * 60 * 5);
                case TivoError.Unauthorized:
                    return (1000 * 60 * 60 * 6); //6 hours
                case TivoError.TIVO_WEB_ERROR:
                case TivoError.TIVO_NO_INFO:
                default:
                    return 60000;
            }
        }


        private void GetNowPlayingList()
        {
            int nextTimeout;

            TivoError error = TivoError.NoError;
            // The list is null after a failed poll, and the error code chooses how long to wait
            // before the next one.
            m_nowPlaying = GetNowPlayingList(out error);
            nextTimeout = GetTimerDelay(error);

            // One timer serves every poll, so a poll and a MAK update never leave two running.
            lock (timerLock)
            {
                if (nowPlayingTimer == null)
                {
                    nowPlayingTimer = new System.Timers.Timer(nextTimeout);
                    nowPlayingTimer.AutoReset = false;
                    nowPlayingTimer.Elapsed += new ElapsedEventHandler(NowPlayingTimer_Elapsed);
                }
                // After Terminate this block skips Start, so a poll that was already running when
                // Terminate was called ends without scheduling another.
                if (!m_terminated)
                {
                    nowPlayingTimer.Interval = nextTimeout;
                    nowPlayingTimer.Start();
                }
            }
        }



        /// <summary>
        /// Stops only the polling timer; the job queue is stopped separately by TerminateJobQueue.
        /// </summary>
        public void Terminate()
        {
            lock (timerLock)
            {
                // A poll still running sees this and does not start the timer again.
                m_terminated = true;
                if (nowPlayingTimer != null)
                {
                    nowPlayingTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Method to decode platform from packet
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static TivoPlatformType DecodePlatform(string p)
        {
            // The comparison is case-sensitive and throws on a null string.
            if (p.StartsWith(PLATFORM_TIVO))
                return TivoPlatformType.TIVO;
            else if (p.StartsWith(PLATFORM_PC_BEACON))
                return TivoPlatformType.PC;
            else
                return TivoPlatformType.UNKNOWN;
        }

        /// <summary>
        /// Method to determine whether to TivoNode's are the same or not
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool AreSame(Object obj)
        {
            if (obj == null)
            {
                return false;
            }
            TivoNode other = obj as TivoNode;
            // Nodes are matched by identity alone, so two nodes that both have a null identity
            // count as the same. An object that is not a TivoNode makes other null, and reading
            // its identity then throws.
            return (this.identity == other.identity);
        }

        public List<RemoteFile> NowPlaying
        {
            get { if (m_nowPlaying == null) { return new List<RemoteFile>(); } return m_nowPlaying; }
        }

        public Cookie sidCookie
        {
            get { return m_cookie; }
            set { m_cookie = value; }
        }

        public void TerminateJobQueue()
        {
            if (m_jobQueue != null)
            {
                m_jobQueue.Terminate();
            }
        }

        public void EnqueueJob(CopyJob job)
        {
            if (m_jobQueue != null)
            {
                m_jobQueue.EnqueueJob(job);
            }
        }

        public List<CopyState> GetAllJobStates()
        {
            if (m_jobQueue != null)
            {
                return m_jobQueue.GetJobState(-1);
            }
            // Before Initialize there is no queue, so callers get an empty list rather than null.
            return new List<CopyState>();
        }

        public void CancelCopyJob(string juid)
        {
            if (m_jobQueue != null)
            {
                m_jobQueue.CancelCopyJob(juid);
            }
        }

        private static void AcceptDeviceCertificate(string host)
        {
            lock (deviceHosts)
            {
                if (!deviceHosts.Contains(host))
                {
                    deviceHosts.Add(host);
                }
                // Removing the handler before adding it keeps exactly one copy registered, even
                // though this runs on every request; removing a handler that is not attached does
                // nothing.
                ServicePointManager.ServerCertificateValidationCallback -= ValidateServerCertificate;
                ServicePointManager.ServerCertificateValidationCallback += ValidateServerCertificate;
            }
        }

        private static bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // Certificates that pass the normal checks are accepted for any host. Failing ones are
            // accepted only for requests sent to a host that has been added to deviceHosts.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            HttpWebRequest request = sender as HttpWebRequest;
            if (request == null || request.RequestUri == null)
            {
                return false;
            }
            lock (deviceHosts)
            {
                return deviceHosts.Contains(request.RequestUri.Host);
            }
        }

        /// <summary>
        /// Method to check the MAK
        /// </summary>
        public MAKState CheckMAK()
        {
            // With no MAK configured the result is Unknown, and no request is sent.
            if (String.IsNullOrEmpty(TivoCommon.TivoCommon.mak))
            {
                return MAKState.Unknown;
            }
            string url = String.Format(CheckMAKURLFormat, ip.ToString());

            HttpWebResponse resp = null;
            try
            {
                HttpWebRequest hRequest = (HttpWebRequest)HttpWebRequest.Create(url);
                // The host is added before GetResponse so the certificate check can find it during
                // the TLS handshake.
                AcceptDeviceCertificate(hRequest.RequestUri.Host);
                CredentialCache theNetworkCredentialCache = new CredentialCache();
                // The credential is tied to this exact URL and to the Digest scheme.
                theNetworkCredentialCache.Add(new Uri(url), "Digest",
                    new NetworkCredential(TivoCommon.TivoCommon.tivoUserName, TivoCommon.TivoCommon.mak));
                hRequest.Credentials = theNetworkCredentialCache;
                // An expired cookie is not sent, so the request falls back to Digest
                // authentication.
                if (m_cookie != null && !m_cookie.Expired)
                {
                    CookieContainer cc = new CookieContainer();
                    cc.Add(m_cookie);
                    hRequest.CookieContainer = cc;
                }

                resp = (HttpWebResponse)hRequest.GetResponse();
                if (resp != null && resp.StatusCode == HttpStatusCode.OK)
                {
                    // When the response carries a cookie that DecodeSIDInfo accepts, it replaces
                    // the saved one. Its domain is set to the device IP so it matches the host of
                    // the next request.
                    Cookie parsed_cookie = TivoCommon.TivoCommon.DecodeSIDInfo(log, resp.Headers[HttpResponseHeader.SetCookie]);
                    if (parsed_cookie != null)
                    {
                        m_cookie = parsed_cookie;
                        m_cookie.Domain = this.ip.ToString();
                        log.Debug("Updating sid for " + this.name + ", sid expires " + parsed_cookie.Expires.ToString());
                    }

                    return MAKState.Valid;
                }
                log.Error("Request to " + url + " failed.  No response.");
                return MAKState.Unknown;

            }
            catch (Exception ex)
            {
                // The exact-type check sends subclasses of WebException to the generic branch. A
                // 401 response gives Invalid; any other status, no response at all, or a non-web
                // exception gives Error.
                if (ex.GetType() == typeof(WebException))
                {
                    if (((WebException)ex).Response != null)
                    {
                        // Closed in the finally below.
                        resp = (HttpWebResponse)((WebException)ex).Response;
                        if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            log.Error("CheckMAK: Request to " + url + " failed.\nUnauthorized access, check your Media Access Key.  MAK is invalid, returning Invalid.");
                            return MAKState.Invalid;
                        }
                        log.Error("CheckMAK: Request to " + url + "\nReturned http status " + resp.StatusCode + "\n");
                        return MAKState.Error;
                    }
                    else
                    {
                        log.Error("CheckMAK: Request to " + url + " failed.  No response from Tivo unit.");
                        return MAKState.Error;
                    }
                }
                log.Error("CheckMAK: Request to " + url + " had a non-web exception.", ex);
                return MAKState.Error;
            }
            finally
            {
                if(resp != null)
                {
                    // Runs on both paths, closing either the success response or the error
                    // response taken from the WebException.
                    resp.Close();
                }
            }

        }

        /// <summary>
        /// Method to get now playing list from this tivo unit
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        public List<RemoteFile> GetNowPlayingList(out TivoError error)
        {

            string url = String.Format(NowPlayingUrlFormat, ip.ToString());

            // The request is built outside the try, so an exception from Create reaches the caller
            // and error is never set.
            HttpWebRequest hRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            AcceptDeviceCertificate(hRequest.RequestUri.Host);
            CredentialCache theNetworkCredentialCache = new CredentialCache();
            theNetworkCredentialCache.Add(new Uri(url), "Digest",
                new NetworkCredential(TivoCommon.TivoCommon.tivoUserName, TivoCommon.TivoCommon.mak));
            hRequest.Credentials = theNetworkCredentialCache;
            if (m_cookie != null && !m_cookie.Expired)
            {
                CookieContainer cc = new CookieContainer();
                cc.Add(m_cookie);
                hRequest.CookieContainer = cc;
            }

            HttpWebResponse resp = null;
            try
            {
                resp = (HttpWebResponse)hRequest.GetResponse();
                if (resp != null && resp.StatusCode == HttpStatusCode.OK)
                {
                    Cookie parsed_cookie = TivoCommon.TivoCommon.DecodeSIDInfo(log, resp.Headers[HttpResponseHeader.SetCookie]);
                    if (parsed_cookie != null)
                    {
                        m_cookie = parsed_cookie;
                        m_cookie.Domain = this.ip.ToString();
                        log.Debug("Updating sid for " + this.name + ", sid expires " + parsed_cookie.Expires.ToString());
                    }
                    error = TivoError.NoError;
                    // The body is parsed while the response is still open; the finally block
                    // closes it only after ParseTivoXML returns.
                    return NowPlayingParser.ParseTivoXML(resp, this);
                }
                log.Error("Request to " + url + " failed.  No response.");
                error = TivoError.TIVO_NO_INFO;
                return null;

            }
            catch (Exception ex)
            {
                // A 401 gives Unauthorized, which leads to the six-hour delay. Any other HTTP
                // status gives TIVO_WEB_ERROR, no response gives TIVO_NO_INFO, and a non-web
                // exception gives TIVO_WEB_ERROR; each of these waits one minute.
                if (ex.GetType() == typeof(WebException))
                {
                    if (((WebException)ex).Response != null)
                    {
                        // Closed in the finally below.
                        resp = (HttpWebResponse)((WebException)ex).Response;
                        if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            error = TivoError.Unauthorized;
                            log.Error("Request to " + url + " failed.\nUnauthorized access, check your Media Access Key.");
                            return null;
                        }
                        log.Error("Request to " + url + "\nReturned http status " + resp.StatusCode);
                        error = TivoError.TIVO_WEB_ERROR;
                        return null;
                    }
                    else
                    {
                        log.Error("Request to " + url + " had an exception", ex);
                        error = TivoError.TIVO_NO_INFO;
                        return null;
                    }
                }
                log.Error("Request to " + url + " had an exception", ex);
                error = TivoError.TIVO_WEB_ERROR;
                return null;
            }
            finally
            {
                if (resp != null)
                {
                    resp.Close();
                }
            }
        }
        #endregion
    }
}
