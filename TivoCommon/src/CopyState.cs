using System;
using System.IO;

namespace TivoCommon
{
    /// <summary>
    /// The state of one copy job: which recording, where it goes, and how far it has come.
    /// </summary>
    [Serializable]
    public class CopyState
    {
        private RemoteFile m_file;
        private readonly string m_juid = Guid.NewGuid().ToString("N");

        private JobStatus m_jobStatus;
        /// <summary>
        /// The file the recording is written to until it is complete.
        /// </summary>
        public string tempLocation;

        /// <summary>
        /// The recording; setting it takes its content url as the source.
        /// </summary>
        public RemoteFile File
        {
            get { return m_file; }
            set
            {
                m_file = value;
                SourcePath = value == null ? null : value.ContentUrl;
            }
        }

        public string Juid
        {
            get { return m_juid; }
        }

        public string TivoUid
        {
            get { return m_file == null ? null : m_file.TivoUid; }
        }

        public string SourcePath { get; set; }
        public string DestinationPath { get; set; }

        public JobStatus JobStatus
        {
            get { return m_jobStatus; }
            set { m_jobStatus = value; }
        }

        public TivoError ErrorCode { get; set; }

        public string ErrorMessage
        {
            get { return ErrorCode == TivoError.NoError ? null : ErrorCode.ToString(); }
        }

        public long TimeEnqueued { get; set; }

        public string Title
        {
            get { return m_file == null ? null : m_file.Title; }
        }

        public string FullTitle
        {
            get
            {
                if (m_file == null || String.IsNullOrEmpty(m_file.EpisodeTitle))
                {
                    return Title;
                }
                return m_file.Title + " - " + m_file.EpisodeTitle;
            }
        }

        public string SeriesId
        {
            get { return m_file == null ? null : m_file.SeriesId; }
        }

        public long EpisodeNumber
        {
            get { return m_file == null ? -1 : m_file.EpisodeNumber; }
        }

        /// <summary>
        /// The bytes written to the temporary file so far against the recording's size; 100 once
        /// the job is complete.
        /// </summary>
        public decimal GetPercentComplete()
        {
            if (m_jobStatus == JobStatus.Complete)
            {
                return 100;
            }
            if (m_file == null || m_file.Size == 0 || String.IsNullOrEmpty(tempLocation))
            {
                return 0;
            }
            FileInfo fi = new FileInfo(tempLocation);
            if (!fi.Exists)
            {
                return 0;
            }
            return Math.Min(100, Math.Round((decimal)fi.Length * 100 / m_file.Size, 1));
        }

        public override string ToString()
        {
            return "Title: " + FullTitle + "\n" +
                "JobId: " + Juid + "  TivoId: " + TivoUid + "\n" +
                "Status: " + JobStatus + "  Progress: " + GetPercentComplete() + "%" +
                (ErrorCode != TivoError.NoError ? "  Error: " + ErrorCode : "") + "\n" +
                "Destination: " + DestinationPath;
        }
    }
}
