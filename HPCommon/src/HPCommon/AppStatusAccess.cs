/*
 * Keeps a status record for one run of an application in an XML file, merged with what an earlier
 * run left there. The constructor stamps the start time and makes empty lists. The Record methods
 * collect messages, extra named values and the worst status seen, and log through an HpAppLog that
 * is created on first use. WriteCurStatus and RecordFinalStatus each reread the file, lay this
 * run's data over the last-run fields and rewrite the whole file. The m_this fields hold the
 * current run and the m_last fields mirror the file, and after a write the message and extras
 * lists are shared by reference between the two.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;

namespace HPCommon {
    public class AppStatusAccess
    {
        /// <summary>
        /// ReadStatusFile and WriteStatusFile map each value to a fixed text in the Status element,
        /// and the text is matched case-insensitively when read.
        /// </summary>
        public enum StatusVal
        {
            StatusInProgress,
            StatusSuccess,
            StatusPartial,
            StatusError
        }

        // logging for this application
        private string             m_statusFilename = null;
        private string             m_source         = null;
        private HpAppLog           m_appLog         = null;
        private bool               m_logRepeatedErrors = false;

        // keep track of candidate status for this run (use even if we crash w/o writing to xml file)
        private StatusVal          m_curStatus      = StatusVal.StatusSuccess;
        private ArrayList          m_thisRunMessages = null;
        private string             m_thisError       = null;
        private string             m_thisErrorMessage = null;
        /// <summary>
        /// Set once in the constructor; it becomes LastRunDate on every write and also
        /// LastSuccessDate when a run ends in success.
        /// </summary>
        private DateTime           m_thisStartDate    = DateTime.MinValue;
        private ArrayList          m_thisRunExtras    = null;

        // keep track of XML file status
        private DateTime           m_lastRunDate       = DateTime.MinValue;
        private StatusVal          m_lastRunStatus     = StatusVal.StatusSuccess;
        /// <summary>
        /// Null until ReadStatusFile finds the file or a write step points it at this run's list.
        /// </summary>
        private ArrayList          m_lastRunMessages   = null;
        private ArrayList          m_lastRunExtras     = null;
        private string             m_lastError         = null;
        private string             m_lastErrorMessage  = null;
        private DateTime           m_lastSuccessDate   = DateTime.MinValue;
        public HpAppLog            AppLog { get { return m_appLog; } set { m_appLog = value; } }
        public bool                LogRepeatedErrors { get { return m_logRepeatedErrors; } set { m_logRepeatedErrors = value; } }
        public DateTime            LastRunDate { get { return m_lastRunDate; } set { m_lastRunDate = value; } }
        public StatusVal           LastRunStatus { get { return m_lastRunStatus; }  set { m_lastRunStatus = value; } }
        public ArrayList           LastRunMessages { get { return m_lastRunMessages; } set { m_lastRunMessages = value; } }
        public ArrayList           LastRunExtras { get { return m_lastRunExtras; } set { m_lastRunExtras = value; } }
        public string              LastError { get { return m_lastError; } set { m_lastError = value; } }
        public string              LastErrorMessage { get { return m_lastErrorMessage; } set { m_lastErrorMessage = value; } }
        public DateTime            LastSuccessDate { get { return m_lastSuccessDate; } set { m_lastSuccessDate = value; } }

        /// <summary>
        /// When the filename is null, ReadStatusFile does nothing; the source is passed to HpAppLog
        /// when the log is created lazily.
        /// </summary>
        public AppStatusAccess(string source, string filename)
        {
            m_statusFilename = filename;
            m_source = source;

            m_curStatus = StatusVal.StatusSuccess;
            m_thisRunMessages = new ArrayList();
            m_thisRunExtras = new ArrayList();
            m_lastRunExtras = new ArrayList();
            m_thisError = null;
            m_thisStartDate = DateTime.Now;
        }

        /// <summary>
        /// Reads the file first so that m_lastError holds the previous run's error code; the
        /// message is logged only when LogRepeatedErrors is set or the code differs. Example: the
        /// file says the last error was E1 and this call passes E1, so nothing is logged, but
        /// status, error and message are still recorded. The read also replaces the last-run
        /// messages and extras with the file's copies.
        /// </summary>
        public void RecordFatalError(string error, string message)
        {
            ReadStatusFile();
            if (m_logRepeatedErrors || error != m_lastError)
            {
                if (m_appLog == null)
                {
                    m_appLog = new HpAppLog(m_source);
                }
                m_appLog.Error(message);
            }
            m_curStatus = StatusVal.StatusError;
            m_thisError = error;
            m_thisErrorMessage = message;
            m_thisRunMessages.Add(message);
        }

        /// <summary>
        /// Always logs, with no repeat check, and sets the status to partial unless a fatal error
        /// was recorded earlier in this run.
        /// </summary>
        public void RecordError(string error, string message)
        {
            // A fatal error recorded earlier keeps the final status an error.
            if (m_curStatus != StatusVal.StatusError)
            {
                m_curStatus = StatusVal.StatusPartial;
            }
            m_thisRunMessages.Add(message);
            m_thisError = error;
            m_thisErrorMessage = message;
            if (m_appLog == null)
            {
                m_appLog = new HpAppLog(m_source);
            }
            m_appLog.Error(message);
        }

        /// <summary>
        /// Keeps at most one entry per section name: a matching entry is removed and the new one is
        /// appended, so a replaced section moves to the end. Example: sections A and B, then A
        /// again, gives the order B, A. Names become element names on write and are read back from
        /// child element names.
        /// </summary>
        public void RecordExtraEntry(string sectionName, string sectionValue)
        {
            ExtraSectionEntry existing = null;
            ExtraSectionEntry newEntry = new ExtraSectionEntry();

            newEntry.SectionName = sectionName;
            newEntry.Value = sectionValue;
            foreach (ExtraSectionEntry entry in m_thisRunExtras)
            {
                if (entry.SectionName == sectionName)
                {
                    existing = entry;
                    break;
                }
                existing = null;
            }
            if (existing != null)
            {
                m_thisRunExtras.Remove(existing);
            }
            m_thisRunExtras.Add(newEntry);
        }

        /// <summary>
        /// Adds an informational message to this run's list and logs it at Info level; the status
        /// is left unchanged.
        /// </summary>
        public void RecordStatus(string message)
        {
            m_thisRunMessages.Add(message);
            if (m_appLog == null)
            {
                m_appLog = new HpAppLog(m_source);
            }
            m_appLog.Info(message);
        }

        /// <summary>
        /// Writes a checkpoint marked In Progress with this run's start date and its messages and
        /// extras so far, while the last-error and last-success fields keep what the file held.
        /// Because the lists are assigned by reference, later Record calls also change what the
        /// next write sees.
        /// </summary>
        public void WriteCurStatus()
        {
            ReadStatusFile();
            m_lastRunDate = m_thisStartDate;
            m_lastRunStatus = StatusVal.StatusInProgress;
            m_lastRunMessages = m_thisRunMessages;
            m_lastRunExtras = m_thisRunExtras;
            if (m_appLog == null)
            {
                m_appLog = new HpAppLog(m_source);
            }
            WriteStatusFile();

        }

        /// <summary>
        /// Closes the run: rereads the file, sets the last-run date and status from this run and
        /// rewrites the file. Error and partial copy this run's latest error code and message into
        /// the last-error fields; success stamps the last success date and resets those fields to
        /// None and Cleared. A non-null message gets the matching resource text appended and is
        /// logged; a null one becomes just that text and is not logged. Either way the result is
        /// appended to the message list.
        /// </summary>
        public void RecordFinalStatus(string message)
        {
            ReadStatusFile();
            m_lastRunDate = m_thisStartDate;
            m_lastRunStatus = m_curStatus;
            // Clears the list just read from the file; when nothing has been read it may already
            // be this run's list, which is kept.
            if (m_lastRunMessages != null && m_lastRunMessages != m_thisRunMessages && m_lastRunMessages.Count > 0)
            {
                m_lastRunMessages.Clear();
            }
            m_lastRunMessages = m_thisRunMessages;
            m_lastRunExtras = m_thisRunExtras;
            if (m_appLog == null)
            {
                m_appLog = new HpAppLog(m_source);
            }
            // m_curStatus is only ever assigned success, partial or error in this class, so one of
            // these cases always runs.
            switch (m_curStatus)
            {
                case StatusVal.StatusError:
                    m_lastError = m_thisError;
                    m_lastErrorMessage = m_thisErrorMessage;
                    if (message != null)
                    {
                        // For example, a message "Backup" becomes "Backup: " followed by the
                        // resource text.
                        message = message + ": " + Properties.Resources.statusError;
                        m_appLog.Error(message);
                    }
                    else
                    {
                        message = Properties.Resources.statusError;
                    }
                    break;
                case StatusVal.StatusPartial:
                    m_lastError = m_thisError;
                    m_lastErrorMessage = m_thisErrorMessage;
                    if (message != null)
                    {
                        message = message + ": " + Properties.Resources.statusPartSuccess;
                        m_appLog.Error(message);
                    }
                    else
                    {
                        message = Properties.Resources.statusPartSuccess;
                    }
                    break;
                case StatusVal.StatusSuccess:
                    m_lastSuccessDate = m_thisStartDate;
                    m_lastError = "None";
                    m_lastErrorMessage = "Cleared";
                    if (message != null)
                    {
                        message = message + ": " + Properties.Resources.statusSuccess;
                        m_appLog.Info(message);
                    }
                    else
                    {
                        message = Properties.Resources.statusSuccess;
                    }
                    break;
            }
            // This list is also m_thisRunMessages, so the closing message joins this run's own
            // list too.
            m_lastRunMessages.Add(message);
            WriteStatusFile();

        }

        /// <summary>
        /// Copies each field found in the status file over the matching m_last field and leaves
        /// absent ones as they were; nothing happens without a filename or an existing file. Any
        /// exception, such as a malformed file or an unparsable date, is swallowed, so fields read
        /// before the failure keep their new values and later ones keep their old ones.
        /// </summary>
        public void ReadStatusFile()
        {
            try
            {
                if (m_statusFilename != null && File.Exists(m_statusFilename))
                {
                    XmlDocument doc = new XmlDocument();
                    // With a null resolver the loader fetches no external DTDs or entities.
                    doc.XmlResolver = null;
                    doc.Load(m_statusFilename);
                    XmlNode node = null;
                    node = doc.SelectSingleNode("MediaSmartServer_Status/LastRun/Date");
                    if (node != null)
                    {
                        // Parsed with the current culture, matching the DateTime.ToString call in
                        // WriteStatusFile.
                        m_lastRunDate = DateTime.Parse(node.InnerText);
                    }
                    node = doc.SelectSingleNode("MediaSmartServer_Status/LastRun/Status");
                    if (node != null)
                    {
                        // The text is lower-cased before comparing; any text other than the three
                        // known ones, including "error", maps to StatusError.
                        string status = node.InnerText.ToLower();
                        if (status == "success")
                        {
                            m_lastRunStatus = StatusVal.StatusSuccess;
                        }
                        else if (status == "partial success")
                        {
                            m_lastRunStatus = StatusVal.StatusPartial;
                        }
                        else if (status == "in progress")
                        {
                            m_lastRunStatus = StatusVal.StatusInProgress;
                        }
                        else
                        {
                            m_lastRunStatus = StatusVal.StatusError;
                        }
                    }
                    XmlNodeList nodeList = doc.SelectNodes("MediaSmartServer_Status/LastRun/MessageList/Message");
                    // A new list is made even when no Message elements exist. The lone "No
                    // Message" element written for an empty list sits outside MessageList, so it
                    // reads back as an empty list.
                    m_lastRunMessages = new ArrayList();
                    foreach (XmlNode message in nodeList)
                    {
                        m_lastRunMessages.Add(message.InnerText);
                    }
                    m_lastRunExtras = new ArrayList();
                    XmlNode extraNode = doc.SelectSingleNode("MediaSmartServer_Status/LastRun/ExtraInfo");
                    if (extraNode != null)
                    {
                        // Each child node becomes one entry named by its tag; duplicate names are
                        // kept as read.
                        nodeList = extraNode.ChildNodes;
                        foreach (XmlNode n in nodeList)
                        {
                            ExtraSectionEntry newEntry = new ExtraSectionEntry();
                            newEntry.SectionName = n.Name;
                            newEntry.Value = n.InnerText;
                            m_lastRunExtras.Add(newEntry);
                        }
                    }

                    node = doc.SelectSingleNode("MediaSmartServer_Status/LastError/Error");
                    if (node != null)
                    {
                        m_lastError = node.InnerText;
                    }
                    node = doc.SelectSingleNode("MediaSmartServer_Status/LastError/ErrMessage");
                    if (node != null)
                    {
                        m_lastErrorMessage = node.InnerText;
                    }
                    node = doc.SelectSingleNode("MediaSmartServer_Status/LastSuccess/Date");
                    if (node != null)
                    {
                        m_lastSuccessDate = DateTime.Parse(node.InnerText);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overwrites the file with a root element holding LastRun, LastError and LastSuccess
        /// sections built from the m_last fields. The directory is created first if it is missing.
        /// Failures there or while opening the writer happen before the try and reach the caller;
        /// failures during writing return false. Null error fields are written as None and Cleared,
        /// the same texts a successful run sets.
        /// </summary>
        public bool WriteStatusFile()
        {
            string filePath = Path.GetDirectoryName(m_statusFilename);

            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            XmlTextWriter xmlWrite = new XmlTextWriter(m_statusFilename, null);
            try
            {
                xmlWrite.Formatting = Formatting.Indented;
                xmlWrite.Indentation = 4;
                xmlWrite.Namespaces = false;
          
                xmlWrite.WriteStartDocument();
                xmlWrite.WriteStartElement("", "MediaSmartServer_Status", string.Empty);
                xmlWrite.WriteStartElement("", "LastRun", string.Empty);
                xmlWrite.WriteStartElement("", "Date", string.Empty);
                // Current-culture text, which DateTime.Parse in ReadStatusFile parses back.
                xmlWrite.WriteString(m_lastRunDate.ToString());
                xmlWrite.WriteEndElement();
                xmlWrite.WriteStartElement("", "Status", string.Empty);
                switch (m_lastRunStatus)
                {
                    case StatusVal.StatusError:
                        xmlWrite.WriteString("Error");
                        break;
                    case StatusVal.StatusPartial:
                        xmlWrite.WriteString("Partial Success");
                        break;
                    case StatusVal.StatusSuccess:
                        xmlWrite.WriteString("Success");
                        break;
                    case StatusVal.StatusInProgress:
                        xmlWrite.WriteString("In Progress");
                        break;
                }
                xmlWrite.WriteEndElement();
                // Needs m_lastRunMessages to be non-null; both write paths in this class set it
                // before calling.
                if (m_lastRunMessages.Count > 0)
                {
                    xmlWrite.WriteStartElement("", "MessageList", string.Empty);
                    foreach (string message in m_lastRunMessages)
                    {
                        xmlWrite.WriteStartElement("", "Message", string.Empty);
                        xmlWrite.WriteString(message);
                        xmlWrite.WriteEndElement();
                    }
                    xmlWrite.WriteEndElement();
                }
                else
                {
                    xmlWrite.WriteStartElement("", "Message", string.Empty);
                    xmlWrite.WriteString("No Message");
                    xmlWrite.WriteEndElement();
                }
                if (m_lastRunExtras.Count > 0)
                {
                    xmlWrite.WriteStartElement("", "ExtraInfo", string.Empty);
                    foreach (ExtraSectionEntry entry in m_lastRunExtras)
                    {
                        // The section name is used as the element name and its value as the
                        // element's text.
                        xmlWrite.WriteStartElement("", entry.SectionName, string.Empty);
                        xmlWrite.WriteString(entry.Value);
                        xmlWrite.WriteEndElement();
                    }
                    xmlWrite.WriteEndElement();
                }

                xmlWrite.WriteEndElement();
                xmlWrite.WriteStartElement("", "LastError", string.Empty);
                xmlWrite.WriteStartElement("", "Error", string.Empty);
                if (m_lastError != null)
                {
                    xmlWrite.WriteString(m_lastError);
                }
                else
                {
                    xmlWrite.WriteString("None");
                }
                xmlWrite.WriteEndElement();
                xmlWrite.WriteStartElement("", "ErrMessage", string.Empty);
                if (m_lastErrorMessage != null)
                {
                    xmlWrite.WriteString(m_lastErrorMessage);
                }
                else
                {
                    xmlWrite.WriteString("Cleared");
                }
                xmlWrite.WriteEndElement();

                xmlWrite.WriteEndElement();
                xmlWrite.WriteStartElement("", "LastSuccess", string.Empty);
                xmlWrite.WriteStartElement("", "Date", string.Empty);
                xmlWrite.WriteString(m_lastSuccessDate.ToString());
                xmlWrite.WriteEndElement();
                xmlWrite.WriteEndElement();
            }
            catch (Exception ex)
            {
                // On failure the writer is still closed, so the file is not left locked.
                Console.WriteLine("Exception: {0}", ex.ToString());
                return false;
            }
            finally
            {
                xmlWrite.Close();
            }
            return true;

        }
    }

    /// <summary>
    /// Name and value pair for one extra section; RecordExtraEntry keeps names unique within a run,
    /// but a read keeps whatever the file holds.
    /// </summary>
    public class ExtraSectionEntry
    {
        public string SectionName = null;
        public string Value = null;

        public ExtraSectionEntry()
        {
        }
    };
}
