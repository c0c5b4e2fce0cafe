using System;

namespace TivoCommon
{
    /// <summary>
    /// The details of one recording, as a DVR lists it or as its file holds them.
    /// </summary>
    [Serializable]
    public class TivoFile
    {
        public TivoFile()
        {
            EpisodeNumber = -1;
        }

        /// <summary>
        /// The show's title, which for an episode is its series' title.
        /// </summary>
        public string Title { get; set; }

        public string SeriesTitle
        {
            get { return Title; }
            set { Title = value; }
        }

        public string EpisodeTitle { get; set; }
        public string Description { get; set; }
        public string SourceChannel { get; set; }
        public string SourceStation { get; set; }
        public string SeriesId { get; set; }
        /// <summary>
        /// -1 when the recording has no episode number.
        /// </summary>
        public long EpisodeNumber { get; set; }
        public bool IsEpisodeInSeries { get; set; }
        public ulong Size { get; set; }
        public bool HighDefinition { get; set; }
        public DateTime CaptureDate { get; set; }
        public TimeSpan Duration { get; set; }
        public bool CopyProtected { get; set; }
        public CustomIcon CustomIcon { get; set; }
        public string TvRating { get; set; }
        public string RecordingQuality { get; set; }

        public override string ToString()
        {
            return "Title: " + Title + "\n" +
                "Episode: " + EpisodeTitle + (EpisodeNumber >= 0 ? " (" + EpisodeNumber + ")" : "") + "\n" +
                "Captured: " + CaptureDate + "  Duration: " + Duration + "  Size: " + Size + "\n" +
                "Channel: " + SourceChannel + " " + SourceStation + "  SeriesId: " + SeriesId;
        }
    }
}
