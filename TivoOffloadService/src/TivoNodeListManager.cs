/*
 * Holds the nodes found by discovery and routes work to them. ListenUDP hands each decoded reply
 * to ManageDiscoveredNode, which either refreshes a matching node or adds and initializes a new
 * one. Every method that touches the list after construction goes through nodesLock, and GetNodes
 * hands out copies so callers can enumerate without holding the lock. Job calls find their node by
 * identity through FindNode. Only nodes whose platform is TIVO receive jobs, MakWasUpdated, queue
 * termination or the asynchronous ResetServer request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Management;

using HPCommon;

namespace TivoOffloadService
{
    public class TivoNodeListManager
    {
        private TivoNodeListManager()
        {
            log = new HPCommon.HpAppLog(TivoCommon.TivoCommon.GetServiceName());
            nodes = new List<TivoNode>();
        }

        /// <summary>
        /// Works on a copy from GetNodes and sends one request per TIVO node without waiting for
        /// the replies. A failure for one node is logged and the loop goes on to the next.
        /// </summary>
        public void ResetTivos()
        {
            foreach (TivoNode tn in GetNodes())
            {
                if (tn.platform == TivoNode.TivoPlatformType.TIVO)
                {
                    string url = String.Format("https://{0}/TiVoConnect?Command=ResetServer", tn.ip.ToString());
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        // the tcd presents a certificate that does not validate, so invalid certificates
                        // are accepted only for requests to known tcd hosts; the check is added once
                        if (!tivoCertificateCheckAdded)
                        {
                            tivoCertificateCheckAdded = true;
                            // Delegate.Combine keeps any callback already installed, but a
                            // combined delegate returns its last member's result, so this
                            // delegate's answer decides validation for every HTTPS request in the
                            // process. It accepts an error-free certificate, or any certificate
                            // when the request's host string equals the IP of a TIVO node in the
                            // current list.
                            ServicePointManager.ServerCertificateValidationCallback = (RemoteCertificateValidationCallback)Delegate.Combine(ServicePointManager.ServerCertificateValidationCallback, (RemoteCertificateValidationCallback)delegate(object rcvcsender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                            {
                                HttpWebRequest tivoRequest = rcvcsender as HttpWebRequest;
                                return sslPolicyErrors == SslPolicyErrors.None || (tivoRequest != null && GetNodes().Exists(delegate(TivoNode node) { return node.platform == TivoNode.TivoPlatformType.TIVO && node.ip != null && node.ip.ToString() == tivoRequest.Address.Host; }));
                            });
                        }
                        CredentialCache cache = new CredentialCache();
                        // Digest credentials are registered for this exact URL with tivoUserName
                        // and the current mak, which is read again on every reset.
                        cache.Add(new Uri(url), "Digest", new NetworkCredential(TivoCommon.TivoCommon.tivoUserName, TivoCommon.TivoCommon.mak));
                        request.Credentials = cache;
                        // The node's sid cookie is sent only while it exists and has not expired;
                        // otherwise the request goes without a session.
                        if (tn.sidCookie != null && !tn.sidCookie.Expired)
                        {
                            CookieContainer session = new CookieContainer();
                            session.Add(tn.sidCookie);
                            request.CookieContainer = session;
                        }
                        log.Debug("Sending ResetServer to node: " + tn.ip.ToString());
                        // The answer is ended and closed when it arrives, so its connection is freed.
                        request.BeginGetResponse(delegate(IAsyncResult result)
                        {
                            try
                            {
                                request.EndGetResponse(result).Close();
                            }
                            catch (Exception e)
                            {
                                // A WebException for an HTTP error status carries its own
                                // response, which is closed here as well; all other failures are
                                // dropped without logging.
                                WebException we = e as WebException;
                                if (we != null && we.Response != null)
                                {
                                    we.Response.Close();
                                }
                            }
                        }, null);
                    }
                    catch (Exception e)
                    {
                        log.Warn("Unable to complete ResetServer request to node: " + tn.ip.ToString() + "\nURL:" + url + "\n" + e.Message);
                    }
                }
            }
        }

        public static TivoNodeListManager GetInstance()
        {
            if (instance == null)
            {
                instance = new TivoNodeListManager();
            }
            return instance;
        }

        /// <summary>
        /// A copy of the node list taken under the lock, so callers can enumerate it while
        /// discovery adds nodes.
        /// </summary>
        public List<TivoNode> GetNodes()
        {
            lock (nodesLock)
            {
                return new List<TivoNode>(nodes);
            }
        }

        public void SendUpdateMakToNodes()
        {
            // The node calls run while nodesLock is held, so ManageDiscoveredNode cannot add a
            // node until every TIVO node has been told.
            lock (nodesLock)
            {
                foreach (TivoNode tn in nodes)
                {
                    if (tn.platform == TivoNode.TivoPlatformType.TIVO)
                    {
                        tn.MakWasUpdated();
                    }
                }
            }
        }

        public void TerminateJobQueue()
        {
            lock (nodesLock)
            {
                foreach (TivoNode tn in nodes)
                {
                    if (tn.platform == TivoNode.TivoPlatformType.TIVO)
                    {
                        tn.TerminateJobQueue();
                    }
                }
            }
        }

        public void CancelCopyJob(string juid, string tivoID)
        {
            // FindNode searches a copy, so the node's own call runs outside nodesLock. An unknown
            // tivoID only logs an error.
            TivoNode node = FindNode(tivoID);
            if (node == null)
            {
                log.Error("Cannot find node with this job to cancel.");
                return;
            }

            node.CancelCopyJob(juid);
        }

        public void EnqueueJob(CopyJob job)
        {
            // The node is chosen by comparing the job state's TivoUid with each node's identity.
            // When no node matches, the error is logged and the job is not queued anywhere.
            TivoNode node = FindNode(job.State.TivoUid);
            if (node == null)
            {
                log.Error("Cannot find node with this job.");
                return;
            }

            node.EnqueueJob(job);
        }

        public List<TivoCommon.CopyState> GetAllJobStates()
        {
            List<TivoCommon.CopyState> states = new List<TivoCommon.CopyState>();
            foreach (TivoNode node in GetNodes())
            {
                if (node.platform == TivoNode.TivoPlatformType.TIVO)
                {
                    states.AddRange(node.GetAllJobStates());
                }
            }
            return states;
        }

        public TivoNode FindNode(string id)
        {
            return GetNodes().Find(delegate(TivoNode node) { return node.identity == id; });
        }

        /// <summary>
        /// Returns true only when tn was added as a new node. For a known node, tn's services, the
        /// contact time and the online state are applied to the existing node object, which stays
        /// in the list with its jobs; tn itself is not stored.
        /// </summary>
        public bool ManageDiscoveredNode(TivoNode tn)
        {
            bool add = true;
            lock (nodesLock)
            {
                foreach (TivoNode node in nodes)
                {
                    if (node.AreSame(tn))
                    {
                        // update a Tivo's last contact
                        node.lastcontact = System.DateTime.Now;
                        // and update services
                        if (tn.services != null)
                        {
                            // Array.Copy writes tn.services.Length elements into the existing
                            // array, which must be at least that long. Entries past that length
                            // keep their old values.
                            Array.Copy(tn.services, node.services, tn.services.Length);
                        }
                        node.discovery_state = TivoNode.DiscoveryState.DISCOVERY_ONLINE;
                        add = false;
                        break;
                    }
                }
                if (add)
                {
                    nodes.Add(tn);
                    log.Debug("found a new tivo node: " + tn.name + ", type = " + tn.str_platform + " id = " + tn.identity);
                    if (tn.platform == TivoNode.TivoPlatformType.TIVO)
                    {
                        // Initialize runs while nodesLock is held. A second reply from the same
                        // node therefore waits and then finds the node already listed instead of
                        // adding it twice.
                        tn.Initialize();
                    }
                }
            }

            return add;
        }

        object nodesLock = new object();
        private bool tivoCertificateCheckAdded = false;
        private List<TivoNode> nodes;
        private HPCommon.HpAppLog log;
        private static TivoNodeListManager instance;
    }

}
