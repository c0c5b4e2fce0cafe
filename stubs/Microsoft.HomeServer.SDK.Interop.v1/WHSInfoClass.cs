// Stand-in for the home server SDK (Microsoft.HomeServer.SDK.Interop.v1), which only exists on the
// server itself. Application folders are real folders under the folder that the environment
// variable HOMESERVER_FOLDERS names (the server's D:\folders when unset), disks are this
// machine's drives, and notifications are kept in memory and printed.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.HomeServer.SDK.Interop.v1
{
    public enum WHSDiskStatus
    {
        Unknown,
        Online,
        FormatPending,
        FormatFailed,
        CopyPending,
        CopyFailed,
        RemovePending
    }

    public enum WHS_Notification_Severity
    {
        WHS_INFO,
        WHS_WARNING,
        WHS_ERROR
    }

    public interface IApplicationFolder
    {
        string Path { get; }
    }

    public interface IDiskInfo
    {
        string SystemName { get; }
    }

    public class WHSInfoClass
    {
        private static readonly Dictionary<string, string> notifications = new Dictionary<string, string>();
        private string appName;

        public static string FoldersRoot
        {
            get { return Environment.GetEnvironmentVariable("HOMESERVER_FOLDERS") ?? "D:\\folders"; }
        }

        public void Init(string applicationName)
        {
            appName = applicationName;
        }

        /// <summary>
        /// Returns null when the folder has not been created.
        /// </summary>
        public IApplicationFolder GetApplicationFolder(Guid folderGuid)
        {
            string path = FolderPath(folderGuid);
            return Directory.Exists(path) ? new ApplicationFolder(path) : null;
        }

        public IApplicationFolder CreateApplicationFolder(Guid folderGuid, string name)
        {
            string path = FolderPath(folderGuid);
            Directory.CreateDirectory(path);
            Console.WriteLine("[home server] " + appName + " created application folder " + name + " at " + path);
            return new ApplicationFolder(path);
        }

        public object GetDiskInfo()
        {
            List<IDiskInfo> disks = new List<IDiskInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                disks.Add(new DiskInfo(drive.Name));
            }
            return disks.ToArray();
        }

        /// <summary>
        /// helpFile, helpSection and helpLinkText are ignored here, whereas the real SDK attaches
        /// them to the notification as a help link.
        /// </summary>
        public void AddNotification(string id, WHS_Notification_Severity severity, string header, string message,
                                    string helpFile, string helpSection, string helpLinkText)
        {
            lock (notifications)
            {
                notifications[id] = header;
            }
            Console.WriteLine("[home server] notification " + id + " posted (" + severity + "): " + header + " - " + message);
        }

        public void RemoveNotification(string id)
        {
            lock (notifications)
            {
                notifications.Remove(id);
            }
            Console.WriteLine("[home server] notification " + id + " removed");
        }

        private static string FolderPath(Guid folderGuid)
        {
            return System.IO.Path.Combine(FoldersRoot, folderGuid.ToString("B").ToUpperInvariant());
        }

        private class ApplicationFolder : IApplicationFolder
        {
            private readonly string path;
            public ApplicationFolder(string path) { this.path = path; }
            public string Path { get { return path; } }
        }

        private class DiskInfo : IDiskInfo
        {
            private readonly string systemName;
            public DiskInfo(string systemName) { this.systemName = systemName; }
            public string SystemName { get { return systemName; } }
        }
    }
}
