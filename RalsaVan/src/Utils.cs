/*
 * Helpers for the home server SDK and for launching processes. Disk lookups go through one lazily
 * created WHSInfoClass held in a static field, which Initialize sets up on first use;
 * StringToWHSDiskStatus needs no SDK object. RunCommand starts a program without a window and
 * takes its working directory from the program's own folder when it can. One overload lets
 * exceptions propagate, and the other logs them as warnings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using HPCommon;
using Microsoft.HomeServer.SDK.Interop.v1;

namespace RalsaVan
{
    public class Utils
    {
        //---------------------------------------------------------------
        static WHSInfoClass m_whs;

        static Utils()
        { 
        }


        //---------------------------------------------------------------
        private static void Initialize()
        {
            if (m_whs == null)
            {
                m_whs = new WHSInfoClass();
                m_whs.Init("RalsaVan.Utils");
            }
        }


        //---------------------------------------------------------------
        public static WHSDiskStatus StringToWHSDiskStatus(String status)
        {
            // Each check compares against the enum member's name ignoring case, so "online" gives
            // Online; any other text falls through to Unknown, while a null status throws on the
            // Equals call.
            if (status.Equals(WHSDiskStatus.Online.ToString(), StringComparison.InvariantCultureIgnoreCase))
                return WHSDiskStatus.Online;

            if (status.Equals(WHSDiskStatus.FormatPending.ToString(), StringComparison.InvariantCultureIgnoreCase))
                return WHSDiskStatus.FormatPending;

            if (status.Equals(WHSDiskStatus.FormatFailed.ToString(), StringComparison.InvariantCultureIgnoreCase))
                return WHSDiskStatus.FormatFailed;

            if (status.Equals(WHSDiskStatus.CopyPending.ToString(), StringComparison.InvariantCultureIgnoreCase))
                return WHSDiskStatus.CopyPending;

            if (status.Equals(WHSDiskStatus.CopyFailed.ToString(), StringComparison.InvariantCultureIgnoreCase))
                return WHSDiskStatus.CopyFailed;

            if (status.Equals(WHSDiskStatus.RemovePending.ToString(), StringComparison.InvariantCultureIgnoreCase))
                return WHSDiskStatus.RemovePending;

            return WHSDiskStatus.Unknown;
        }


        //---------------------------------------------------------------
        public static IDiskInfo GetDiskInfo(String systemName)
        {
            Initialize();

            // The as cast yields null when the SDK result isn't an IDiskInfo array, and the method
            // then returns null just as when no drive matches.
            Object []drives = m_whs.GetDiskInfo() as IDiskInfo[];

            if(drives != null)
            {
               foreach(IDiskInfo drive in drives )
               {
                  // System names are compared ignoring case and the first match wins.
                  if(drive.SystemName.Equals(systemName, StringComparison.InvariantCultureIgnoreCase))
                  {
                     return drive;
                  }
               }
            }

            return null;
        }


        public static void RunCommand(string command, string arguments, bool waitForExit, HpAppLog log)
        {
               try
               {
                       // Any exception from starting or waiting on the process, such as a missing
                       // executable, is logged and swallowed here.
                       RunCommand(command, arguments, waitForExit);
               }
               catch (Exception e)
               {
                       log.Warn("Command failed: " + command + " " + arguments, e);
               }
        }
        
        //---------------------------------------------------------------
        public static void RunCommand(string command, string arguments, bool waitForExit)
        {
            Process p = new Process();
            p.EnableRaisingEvents = false;
            p.StartInfo.UseShellExecute = false;
            FileInfo fi = new FileInfo( command );
            // A command given as a path to an existing file runs in that file's folder; a bare
            // name or a missing path runs in HPEnv.ProgDir.
            if(fi.Exists && fi.Directory != null)
                p.StartInfo.WorkingDirectory = fi.DirectoryName;
            else
                p.StartInfo.WorkingDirectory = HPEnv.ProgDir;
            p.StartInfo.FileName = command;
            p.StartInfo.Arguments = arguments;
            // CreateNoWindow takes effect only because UseShellExecute is false above.
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.ErrorDialog = false;
            p.Start();
            // Without waiting, the Process is never observed, and the exit code is never checked
            // in either case; its handle is released here.
            if( waitForExit )
            {
               p.WaitForExit();
            }
            p.Close();
        }
    }
}
