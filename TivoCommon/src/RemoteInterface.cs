using System.Collections.Generic;

namespace TivoCommon
{
    /// <summary>
    /// What the service offers its clients (the console add-in, the web app and the command line)
    /// over the local remoting channel.
    /// </summary>
    public interface RemoteInterface
    {
        List<TivoDvr> GetTivos();
        List<RemoteFile> GetNowPlaying(string tivoId, out TivoError error);
        List<LocalFile> GetTransferredShows(out TivoError error);
        string GetOutputDir();
        void SetMAK(string mak);
        bool IsMAKSet();
        string GetMAK();
        bool IsMAKValid();
        bool CopyFile(string tivoId, string showId);
        bool CopyFile(RemoteFile file);
        List<CopyState> GetCopyStatus();
        void CancelCopy(string juid, string tivoId);
        void DeleteFile(string filePath, out TivoError error);
        void RecordSeries(string seriesId, string seriesTitle);
        void CancelRecordSeries(string seriesId);
        bool IsSeriesBeingOffloaded(string seriesId, string seriesTitle);
    }
}
