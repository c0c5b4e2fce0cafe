/*
 * Keeps an in-memory list of the .tivo files in the output directory and refreshes it only when
 * needed. The single instance scans once when it is built. GetFileList rescans only when the
 * directory's last write time is later than lastScanTime. ForceScanOnNextRequest, or a failed
 * first scan, sets that time to MinValue so that the next request rescans. DeleteFile removes a
 * listed file from both the disk and the list.
 */
using System;
using System.Collections.Generic;
using System.IO;

using HPCommon;
using TivoCommon;

namespace TivoOffloadService
{
    public class TivoFileManager
    {
        public void ForceScanOnNextRequest()
        {
            lastScanTime = System.DateTime.MinValue;
        }

        public TivoFileManager()
        {
            // The time is taken before the scan, so a change made during the scan still counts as
            // newer on the next GetFileList.
            lastScanTime = DateTime.Now;
            TivoError error;
            DirectoryScan(out error);
            if (error != TivoError.NoError)
            {
                lastScanTime = DateTime.MinValue;
            }
        }

        public void DirectoryScan(out TivoError error)
        {
            error = TivoError.NoError;
            tivoFiles.Clear();
            DirectoryInfo di = new DirectoryInfo(TivoCommon.TivoCommon.outputDir);
            FileInfo[] fileInfos = di.GetFiles("*.tivo");

            foreach (FileInfo fileinfo in fileInfos)
            {
                // Files whose LocalFile reports an error are skipped. Because error is overwritten
                // for each file, it ends as the last file's result, or as NoError when no file
                // matches.
                LocalFile newfile = new LocalFile(fileinfo.FullName, out error);
                if (error == TivoError.NoError)
                {
                    tivoFiles.Add(newfile);
                }
            }
        }

        public static TivoFileManager GetInstance()
        {
            if (instance == null)
            {
                instance = new TivoFileManager();
            }
            return instance;
        }

        public bool DeleteFile(LocalFile f)
        {
            if (f == null) return false;
            // Only files in the list, matched by LocalPath, are deleted; any other file returns
            // false without touching the disk.
            if (tivoFiles.Exists(tf => tf.LocalPath.Equals(f.LocalPath)) == false)
            {
                return false;
            }

            FileInfo fi = new FileInfo(f.LocalPath);
            try
            {
                fi.Delete();
            }
            catch (Exception e)
            {
                log.Error("Could not delete " + f.LocalPath, e);
                return false;
            }

            tivoFiles.Remove(f);
            return true;
        }

        public List<LocalFile> GetFileList(out TivoError error)
        {
            error = TivoError.NoError;

            DirectoryInfo di = new DirectoryInfo(TivoCommon.TivoCommon.outputDir);

            if (di.LastWriteTime > lastScanTime)
            {
                DirectoryScan(out error);
            }

            return tivoFiles;
        }

        private List<LocalFile> tivoFiles = new List<LocalFile>();
        private HpAppLog log = new HpAppLog(TivoCommon.TivoCommon.GetServiceName());

        private DateTime lastScanTime;

        private static TivoFileManager instance;
    }
}
