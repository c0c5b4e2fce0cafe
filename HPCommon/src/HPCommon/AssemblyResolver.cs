/*
 * Finds assemblies the runtime could not load by looking for a matching DLL in a list of folders.
 * Folders are added through AddPath or AddWHSPaths, normalized to a path ending in a backslash and
 * kept without duplicates. Resolve has the shape of an AssemblyResolve handler and tries the
 * folders in the order they were added. Deriving from MarshalByRefObject lets the instance be used
 * by reference across application domains.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Linq;

namespace HPCommon
{
    public class AssemblyResolver : MarshalByRefObject
    {
        private const string logSource = "HPAssemblyResolver";
        private const string logName = "Application";

        private List<string> m_paths;
        private EventLog resolveLog;

        public AssemblyResolver()
        {
            Initialize();
        }

        public List<string> Paths { get { return m_paths; } }

        private void Initialize()
        {
            if (m_paths == null)
            {
                m_paths = new List<string>();
            }
        }

        /// <summary>
        /// An existing folder is replaced by its full path, while other input keeps its text; for
        /// example, C:\Apps becomes C:\Apps\ so that a DLL name can be appended directly.
        /// </summary>
        private string Normalize(string path)
        {
            DirectoryInfo dInfo = new DirectoryInfo(path);

            if (dInfo.Exists)
                path = dInfo.FullName;

            if (!path.EndsWith("\\"))
                path += "\\";

            return path;
        }

        private string DllNameFromArg(ResolveEventArgs args)
        {
            string dllName;

            int endPos = args.Name.IndexOf(",");

            if (endPos >= 0)
            {
                dllName = args.Name.Substring(0, endPos);
            }
            else
            {
                dllName = args.Name;
            }

            dllName += ".dll";

            return dllName;
           
        }

        public void AddPath(string path)
        {
            path = Normalize(path);

            if (path != null && !m_paths.Contains(path))
                m_paths.Add(path);
        }

        public void AddWHSPaths()
        {
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            string whsPath = Normalize(progFiles + "\\Windows Home Server");
            // The UI culture's two-letter code is appended with no separator because whsPath
            // already ends in a backslash, so "en" gives a subfolder named en.
            string whsIntlPath = Normalize(whsPath + Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
            string mssPath = Normalize(progFiles + "\\MellaDor\\IXVEVO MediaSmart Server");
            string mssIntlPath = Normalize(mssPath + Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);

            AddPath(whsPath);
            AddPath(whsIntlPath);
            AddPath(mssPath);
            AddPath(mssIntlPath);
        }

        public void RemovePath(string path)
        {
            if (m_paths != null)
            {
                path = Normalize(path);

                if (m_paths.Contains(path))
                    m_paths.Remove(path);
            }
        }

        /// <summary>
        /// Returns the first existing file in list order, loaded with LoadFrom, or null when no
        /// folder has it.
        /// </summary>
        public Assembly Resolve(Object sender, ResolveEventArgs args)
        {
           
            string dllName = DllNameFromArg(args);
            string fullPath;

            if (m_paths != null)
            {
                foreach (string path in m_paths)
                {
                    fullPath = path + dllName;

                    if (File.Exists(fullPath))
                    {
                        return Assembly.LoadFrom(fullPath);
                    }
                }
            }

            return null;
        }
    }
}
