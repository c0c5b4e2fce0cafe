/*
 * Keeps one process-wide temporary folder, empties it whenever its path is set, and hands out
 * numbered file names inside it. The path comes from the caller or, when null or empty, from the
 * registry with a fixed default, and is kept ending in a backslash. TempDirectory creates the
 * folder on demand, and GetTemporaryFile combines it with GetNextFileNumber to name the next file.
 * The delete helpers swallow every exception, so failures leave files behind without notice.
 */
using System;
using System.IO;

namespace HPCommon
{
    public class TemporaryFolders
    {
        private string m_tempFolderPath = null;
        /// <summary>
        /// Set only inside Instance, just before the first object is built; as the constructor is
        /// private, it is assigned by the time any instance member can log.
        /// </summary>
        private static HpAppLog myLog;

        #region Public methods

        //static instance methods
        static TemporaryFolders m_instance = null;

        public static TemporaryFolders Instance
        {
            get
            {
                // First access builds the log, then the object, then calls Initialize, which
                // resolves the path and empties that folder; later accesses return the same
                // object.
                if (m_instance == null)
                {
                    myLog = new HpAppLog("IXVEVO Temp File Service");
                    m_instance = new TemporaryFolders();
                    m_instance.Initialize();
                }
                return m_instance;
            }
        }
        private TemporaryFolders()
        {
           
        }

        public void Initialize()
        {
            this.TempDirectoryPath = null;
        }

        public string TempDirectoryPath
        {
            get { return m_tempFolderPath; }
            set
            {
                // Null or empty input reads the TempFolder value under the product's registry key,
                // with D:\temp\ passed as the fallback.
                if (string.IsNullOrEmpty(value))
                {
                    m_tempFolderPath = RegistryHelper.GetStringValue("Software\\MellaDor\\IXVEVO MediaSmart Server", REG_TEMP_FOLDER, REG_TEMP_FOLDER_DEFAULT);
                }
                else
                {
                    m_tempFolderPath = value;
                }
                // A trailing backslash is added, e.g. D:\tmp becomes D:\tmp\, so the folder path
                // can be joined with a file name by plain concatenation.
                if (m_tempFolderPath != null && !m_tempFolderPath.EndsWith("\\"))
                {
                    m_tempFolderPath += "\\";
                }
                // Every assignment, even of the same path, deletes the folder's files and
                // subfolders.
                DeleteDirContents(m_tempFolderPath);
            }
        }
        public DirectoryInfo TempDirectory
        {
            get
            {
                DirectoryInfo directory = null;
                try
                {
                    // CreateDirectory returns an existing folder as it is or creates it with any
                    // missing parents; on failure the error is logged and null is returned.
                    directory = Directory.CreateDirectory(m_tempFolderPath);
                }
                catch (Exception ex)
                {
                    myLog.Error("Exception creating temporary directory [" + m_tempFolderPath + "]", ex);
                }
                return directory;
            }
        }

        public FileInfo CreateTemporaryFile()
        {
            // In an empty or missing folder this yields Temp_00001.tmp.
            return GetTemporaryFile("Temp_", ".tmp");
        }

        /// <summary>
        /// The name is prefix + five-digit number + extension, one above the highest number already
        /// present. For example, with Temp_00007.tmp present the result is Temp_00008.tmp. Only a
        /// FileInfo is returned and nothing is written, so the number advances only once a file
        /// exists. When the folder cannot be created the result is null.
        /// </summary>
        public FileInfo GetTemporaryFile(string prefix, string extension)
        {
            DirectoryInfo directory = TempDirectory;
            // No usable folder means no file, so callers get null.
            if (directory == null)
            {
                return null;
            }
            string directoryPath = directory.FullName;
                
            string fileName = prefix + GetNextFileNumber(directoryPath, prefix, extension) + extension; 
            return new FileInfo(directoryPath + fileName);
        }

        /// <summary>
        /// Scans every file whose name starts with prefix, whatever its extension, and reads up to
        /// five characters after the prefix as a number; names that do not parse are skipped. Any
        /// error, including a missing folder, leaves the maximum at zero, so the result is 00001.
        /// </summary>
        public static string GetNextFileNumber(string directoryPath, string prefix, string extension)
        {
            int nextNumber = 0;
            try
            {
                DirectoryInfo directory = new DirectoryInfo(directoryPath);
                if (directory.Exists)
                {
                    foreach (FileInfo file in directory.GetFiles())
                    {
                        try
                        {
                            if (file.Name.StartsWith(prefix))
                            {
                                string fileNumber = file.Name.Substring(prefix.Length);
                                // E.g. Temp_00012.tmp leaves 00012.tmp, cut to 00012, which parses
                                // as 12; Temp_7.tmp leaves 7.tmp, five characters, which fails to
                                // parse and is skipped.
                                if (fileNumber.Length > 5)
                                {
                                    fileNumber = fileNumber.Substring(0, 5);
                                }
                                int number = Int32.Parse(fileNumber);
                                if (number > nextNumber)
                                {
                                    nextNumber = number;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // ignore exceptions and go on to the next file
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignore exceptions and go on to the next file
            }

            // Zero-padded to five digits: a highest number of 7 gives 00008.
            return String.Format("{0:00000}", nextNumber + 1);
        }
        #endregion

        #region Public Utility Methods

        public static readonly string REG_TEMP_FOLDER = "TempFolder";
        public static readonly string REG_TEMP_FOLDER_DEFAULT = "D:\\temp\\";


        /// <summary>
        /// Empties the folder but keeps it: each subfolder is removed by DeleteDirRecursive, then
        /// each file is deleted on its own so one locked file does not stop the rest. A missing
        /// folder is left alone.
        /// </summary>
        public static void DeleteDirContents(string pathToDir)
        {
            try
            {
                if (!Directory.Exists(pathToDir))
                {
                    return;
                }

                DirectoryInfo dir = Directory.CreateDirectory(pathToDir);
                DirectoryInfo[] subDirs = dir.GetDirectories();
                foreach (DirectoryInfo subDir in subDirs)
                {
                    DeleteDirRecursive(subDir.FullName);
                }

                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception)
                    {
                        // Ignore exceptions and move on to the next file
                    }
                }
            }
            catch (Exception)
            {
                // Ignore exceptions and move on to the next directory
            }
        }

        /// <summary>
        /// Does what DeleteDirContents does, then removes the folder itself.
        /// </summary>
        public static void DeleteDirRecursive(string pathToDir)
        {
            try
            {
                if (!Directory.Exists(pathToDir))
                {
                    return;
                }

                DirectoryInfo dir = Directory.CreateDirectory(pathToDir);
                DirectoryInfo[] subDirs = dir.GetDirectories();
                foreach (DirectoryInfo subDir in subDirs)
                {
                    DeleteDirRecursive(subDir.FullName);
                }

                FileInfo[] files = dir.GetFiles();
                foreach (FileInfo file in files)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception)
                    {
                        // Ignore exceptions and move on to the next file
                    }
                }

                // A non-recursive delete, which throws if anything inside could not be removed;
                // the exception is swallowed and the folder stays.
                dir.Delete();
            }
            catch (Exception)
            {
                // Ignore exceptions and move on to the next directory
            }
        }
        #endregion

    }
}
