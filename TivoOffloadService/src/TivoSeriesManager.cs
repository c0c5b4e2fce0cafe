using System;
using System.Timers;
using System.Collections.Generic;
using System.Xml;
using System.IO;

using HPCommon;
using TivoCommon;

namespace TivoOffloadService
{
    public class TivoSeriesManager
    {
        private const int ONE_MINUTE = 60 * 1000;
        private TivoSeriesManager()
        {
            log = new HpAppLog(TivoCommon.TivoCommon.GetServiceName());
            m_allSeries = LoadAllSeries();
        }

        public static TivoSeriesManager GetInstance()
        {
            if (instance == null)
            {
                instance = new TivoSeriesManager();
            }

            return instance;
        }

        public void CheckForSeriesShows()
        {
            seriesCheckTimer = new Timer(ONE_MINUTE * 2);
            seriesCheckTimer.AutoReset = false;
            seriesCheckTimer.Elapsed += new ElapsedEventHandler(SeriesCheckTimer_Elapsed);
            seriesCheckTimer.Start();
        }

        private long GetSeriesTimerIntervalInMs()
        {
            long time = RegistryHelper.GetIntValue("Software\\MellaDor\\IXVEVO MediaSmart Server\\TivoOffload", "CheckForSeriesTime", -1);
            if (time <= 0 || time > 60*24*7)
            {
                log.Debug("interval in minutes for the series check timer is out of range, resetting to default");
                time = 180;
            }
            return time * ONE_MINUTE;
        }

        private void UpdateShowList()
        {
            TivoOffloadRemote remote = new TivoOffloadRemote();

            m_Shows.Clear();
            List<TivoDvr> tivoList = remote.GetTivos();
            TivoError error;
            string id;
            List<RemoteFile> showsList;
            foreach (TivoDvr tivoinfo in tivoList)
            {
                id = tivoinfo.Id;
                showsList = remote.GetNowPlaying(id, out error);
                if (error == TivoError.NoError)
                {
                    m_Shows.AddRange(showsList);
                }
            }
        }

        public List<RemoteFile> GetAllEpisodesInSeries(TivoSeries ts, List<RemoteFile> allShows)
        {
            List<RemoteFile> seriesEpisodes = new List<RemoteFile>();

            try
            {
                foreach (RemoteFile show in m_Shows)
                {
                    if (!String.IsNullOrEmpty(show.SeriesId) && ts.SeriesId.Equals(show.SeriesId))
                    {
                        seriesEpisodes.Add(show);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Exception!\n" + ex.Message);
            }

            return seriesEpisodes;
        }

        private List<RemoteFile> GetAllEpisodesInSeriesFromDVR(TivoSeries ts)
        {
            return GetAllEpisodesInSeries(ts, m_Shows);
        }

        public bool IsEpisodeTransferInProgress(RemoteFile show, List<CopyState> copyStatusList)
        {
            foreach (CopyState cState in copyStatusList)
            {
                if (!String.IsNullOrEmpty(cState.SeriesId) && show.IsEpisodeInSeries && show.SeriesId.Equals(cState.SeriesId) && show.EpisodeNumber == cState.EpisodeNumber)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsTransferInProgress(RemoteFile show)
        {
            TivoOffloadRemote remote = new TivoOffloadRemote();
            List<CopyState> copyStatusList = remote.GetCopyStatus();
            return IsEpisodeTransferInProgress(show, copyStatusList);
        }

        public bool IsEpisodeAlreadyTransferred(RemoteFile show, List<LocalFile> transferedShows)
        {
            foreach (TivoFile f in transferedShows)
            {
                if (f.IsEpisodeInSeries && show.SeriesTitle.Equals(f.SeriesTitle, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (f.EpisodeNumber != -1)
                    {
                        // check against episode number
                        if (f.EpisodeNumber == show.EpisodeNumber)
                        {
                            return true;
                        }
                    }
                    else if (!String.IsNullOrEmpty(f.EpisodeTitle))
                    {
                        // check against episode title
                        if (f.EpisodeTitle.Equals(show.EpisodeTitle, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        if (f.CaptureDate.Equals(show.CaptureDate))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool IsAlreadyTransferred(RemoteFile show)
        {
            TivoOffloadRemote remote = new TivoOffloadRemote();

            TivoError error;
            return IsEpisodeAlreadyTransferred(show, remote.GetTransferredShows(out error));
        }

        private void SeriesCheckTimer_Elapsed(System.Object sender, ElapsedEventArgs e)
        {
            // A failed check is logged and the timer still starts again, so checks go on.
            try
            {
                UpdateShowList();
                TivoOffloadRemote remote = new TivoOffloadRemote();
                lock (m_allSeries)
                {
                    foreach (TivoSeries ts in m_allSeries)
                    {
                        List<RemoteFile> seriesShows = GetAllEpisodesInSeriesFromDVR(ts);

                        foreach (RemoteFile show in seriesShows)
                        {
                            // check if we already sent it
                            if (!IsAlreadyTransferred(show))
                            {
                                if (!IsTransferInProgress(show))
                                {
                                    log.Debug("Show is new, will setup a transfer! " + ts.SeriesTitle + " (" + ts.SeriesId + ") - Episode Title: " + show.EpisodeTitle);
                                    // this is new now, send it to the queue
                                    if (show.CustomIcon == CustomIcon.RECORDING)
                                    {
                                        log.Debug("Show " + ts.SeriesTitle + " (" + ts.SeriesId + ") - Episode Title: " + show.EpisodeTitle + " has recording in progress, skipping for now.");
                                    }
                                    else
                                    {
                                        remote.CopyFile(show);
                                    }
                                }
                                else
                                {
                                    log.Debug("Show " + ts.SeriesTitle + " (" + ts.SeriesId + ") - Episode Title: " + show.EpisodeTitle + " is currently being transferred.");
                                }
                            }
                            else
                            {
                                log.Debug("Show " + ts.SeriesTitle + " (" + ts.SeriesId + ") - Episode Title: " + show.EpisodeTitle + " was already transferred.");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to check for series shows.", ex);
            }
            seriesCheckTimer.Interval = GetSeriesTimerIntervalInMs();
            seriesCheckTimer.Start();
        }
        public void StopSeriesChecks()
        {
            if (seriesCheckTimer != null)
            {
                seriesCheckTimer.Enabled = false;
                seriesCheckTimer.Stop();
            }
        }

        public void RecordSeries(TivoSeries series)
        {
            lock (m_allSeries)
            {
                if (m_allSeries.Contains(series))
                {
                    return;
                }
                m_allSeries.Add(series);
                if (seriesCheckTimer != null)
                {
                    seriesCheckTimer.Interval = 1;
                }
                // Saved under the lock, so no other change or save runs while the list is written.
                SaveAllSeries();
            }
        }

        public void CancelRecordSeries(TivoSeries series)
        {
            lock (m_allSeries)
            {
                m_allSeries.Remove(series);
                SaveAllSeries();
            }
        }

        public bool IsSeriesBeingOffloaded(TivoSeries series)
        {
            lock (m_allSeries)
            {
                if (m_allSeries.Contains(series))
                {
                    return true;
                }
            }
            return false;
        }

        public void CancelAllSeries()
        {
            List<TivoSeries> everything = new List<TivoSeries>();
            lock (m_allSeries)
            {
                everything.AddRange(m_allSeries);
            }
            foreach (TivoSeries ts in everything)
            {
                CancelRecordSeries(ts);
            }
        }

        private void SaveAllSeries()
        {
            FileStream fs = null;
            XmlTextWriter cache = null;
            try
            {
                FileInfo seriesInfo = new FileInfo(TivoCommon.TivoCommon.SEASON_XML_PATH);
                fs = new FileStream(seriesInfo.FullName, FileMode.Create);
                cache = new XmlTextWriter(fs, null);

                cache.Formatting = Formatting.Indented;
                cache.Indentation = 2;

                cache.WriteStartDocument();
                cache.WriteComment("DO NOT EDIT THIS FILE!");
                cache.WriteComment("IXVEVO Tivo Expander Series Recording List: " + DateTime.Now.ToString());

                cache.WriteStartElement("AllSeries");
                foreach (TivoSeries ts in m_allSeries)
                {
                    SaveSeriesToXml(cache, ts);
                }
                cache.WriteEndElement();

                cache.WriteEndDocument();
            }
            catch (Exception e)
            {
                log.Error("Failed to write Series info to xml.", e);
            }
            finally
            {
                try
                {
                    if (cache != null)
                    {
                        cache.Flush();
                        cache.Close();
                        cache = null;
                    }
                }
                catch (Exception e)
                {
                    log.Error("Failed to write Series info to xml.", e);
                }

                try
                {
                    if (fs != null)
                    {
                        fs.Flush();
                        fs.Close();
                        fs.Dispose();
                        fs = null;
                    }
                }
                catch (Exception) { }
            }
        }

        private void SaveSeriesToXml(XmlTextWriter cache, TivoSeries ts)
        {
            cache.WriteStartElement("Series");

            cache.WriteStartElement("ID");
            cache.WriteString(ts.SeriesId);
            cache.WriteEndElement();

            cache.WriteStartElement("Title");
            cache.WriteString(ts.SeriesTitle);
            cache.WriteEndElement();

            cache.WriteEndElement();
        }

        private List<TivoSeries> LoadAllSeries()
        {
            List<TivoSeries> allSeries = new List<TivoSeries>();

            try
            {
                if (File.Exists(TivoCommon.TivoCommon.SEASON_XML_PATH))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(TivoCommon.TivoCommon.SEASON_XML_PATH);
                    XmlElement rootElement = xmlDoc.DocumentElement;
                    if (rootElement.Name != "AllSeries")
                    {
                        return allSeries;
                    }

                    for (XmlNode node = rootElement.FirstChild; node != null; node = node.NextSibling)
                    {
                        if (node.NodeType == XmlNodeType.Element && node.Name == "Series")
                        {
                            TivoSeries ts = LoadSeriesFromXml((XmlElement)node);
                            if (ts != null)
                                allSeries.Add(ts);
                        }
                    }
                }
            }
            catch (Exception)
            {
                log.Error("Could not read series from cache.");
            }
            return allSeries;
        }

        /// <summary>
        /// Read one series from an XmlElement
        /// </summary>
        /// <param name="elSeries">The element holding the series id and title</param>
        /// <returns>the series, or null if it has no id or could not be read</returns>
        public TivoSeries LoadSeriesFromXml(XmlElement elSeries)
        {
            try
            {
                string id;

                id = elSeries.GetElementsByTagName("ID").Item(0).InnerText;
                string title = elSeries.GetElementsByTagName("Title").Item(0).InnerText;
                if (String.IsNullOrEmpty(id))
                {
                    return null;
                }

                return new TivoSeries(id, title);
            }
            catch (Exception ex)
            {
                log.Error("LoadSeriesFromXml failure!", ex);
                return null;
            }
        }

        public int NumOfSeries
        {
            get { return m_allSeries.Count; }
        }

        private Timer seriesCheckTimer;
        private List<TivoSeries> m_allSeries;
        private HPCommon.HpAppLog log;

        private List<TivoCommon.RemoteFile> m_Shows = new List<TivoCommon.RemoteFile>();

        private static TivoSeriesManager instance;
    }

}
