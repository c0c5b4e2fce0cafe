/*
 * Holds a series id and title and compares series by them, turning a null id or title into an
 * empty string. Two series count as equal when either the id matches exactly or the title matches
 * ignoring case.
 */
using System;

namespace TivoOffloadService
{
    public class TivoSeries
    {
        string m_seriesId;
        string m_seriesTitle;

        #region Properties
        // The id of the series
        public string SeriesId
        {
            get { return m_seriesId; }
        }

        // The Series' Title
        public string SeriesTitle
        {
            get { return m_seriesTitle; }
        }
        #endregion

        #region Constructor
        public TivoSeries(string seriesId, string seriesTitle)
        {
            m_seriesId = seriesId;
            m_seriesTitle = seriesTitle;
            // Turning null into an empty string lets Equals and GetHashCode call string methods on
            // both fields without null checks.
            if (m_seriesTitle == null) m_seriesTitle = string.Empty;
            if (m_seriesId == null) m_seriesId = string.Empty;
        }
        #endregion

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (this.GetType() != obj.GetType())
                return false;

            TivoSeries other = (TivoSeries)obj;

            bool IdMatch = other.SeriesId.Equals(this.SeriesId);
            bool TitleMatch = other.SeriesTitle.Equals(this.SeriesTitle
                , StringComparison.InvariantCultureIgnoreCase);

            // Either field can make a match on its own. For example, ("A", "News") equals ("B",
            // "news") because the titles match, even though the ids differ.
            return IdMatch|TitleMatch;
        }

        public override int GetHashCode()
        {
            string hashStr = this.SeriesId + this.SeriesTitle;

            return hashStr.GetHashCode();
        }
    }
}
