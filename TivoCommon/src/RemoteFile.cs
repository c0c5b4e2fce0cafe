using System;
using System.IO;
using System.Text;

namespace TivoCommon
{
    /// <summary>
    /// A recording on a DVR's now playing list.
    /// </summary>
    [Serializable]
    public class RemoteFile : TivoFile
    {
        private readonly TivoDvr m_dvr;

        public RemoteFile(TivoDvr dvr)
        {
            m_dvr = dvr;
        }

        public TivoDvr Dvr
        {
            get { return m_dvr; }
        }

        public string TivoUid
        {
            get { return m_dvr == null ? null : m_dvr.Id; }
        }

        public string ContentUrl { get; set; }

        /// <summary>
        /// The show's id on its DVR, taken from the content url.
        /// </summary>
        public string UniqueId { get; set; }

        /// <summary>
        /// The .tivo file in the output folder that a copy of this recording is saved as, named
        /// after its title, episode and capture date.
        /// </summary>
        public string ProposedDestination
        {
            get
            {
                string name = Title;
                if (!String.IsNullOrEmpty(EpisodeTitle))
                {
                    name += " - " + EpisodeTitle;
                }
                name += " (" + CaptureDate.ToString("yyyy-MM-dd HHmm") + ")";
                StringBuilder safe = new StringBuilder();
                foreach (char c in name)
                {
                    safe.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 || c == '\\' || c == ':' ? '_' : c);
                }
                return Path.Combine(TivoCommon.outputDir ?? ".", safe + ".tivo");
            }
        }

        public override string ToString()
        {
            return base.ToString() + "\nShowID: " + UniqueId + "  TivoId: " + TivoUid +
                (CopyProtected ? "  (copy protected)" : "");
        }
    }
}
