/*
 * Finds the media server's port by reading a db.info file, falling back to 9000. The parameterless
 * lookup picks between the per-user and the all-users copy, and GetValidPortNumber takes the first
 * line starting with sp: and accepts values from 1 to 65534. A missing file, an unparsable number,
 * an out-of-range value or no such line all yield the default port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HPCommon;

namespace HPCommon
{
    //This class tells you the TWONKY's port number, it does not control or change it.
    public class TwonkyConfigParser
    {

        private const int TWONKY_DEFAULT_PORT = 9000;

        public static string defaultAdminTwonkyIniFile =
            Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "TwonkyMedia\\db.info");
        public static string defaultAllUsersTwonkyIniFile =
            Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
            "TwonkyMedia\\db.info");

        /// <summary>
        /// Set by the static constructor to the folder two levels above the user's ApplicationData
        /// folder; stays null if that lookup fails.
        /// </summary>
        public static string twonkyConfigDirRoot;
        public static string twonkyConfigFileName = "db.info";

        //port range setting
        private static int portMin = 1;
        private static int portMax = 65534;

        private static readonly HpAppLog myLog = new HpAppLog("TwonkyConfigParser");

        static TwonkyConfigParser()
        {
            try
            {
                DirectoryInfo appdataDir = new DirectoryInfo(Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData));
                // If either parent is missing, Parent returns null, the next line throws, and the
                // error is logged.
                appdataDir = appdataDir.Parent.Parent;

                twonkyConfigDirRoot = appdataDir.FullName;
            }
            catch (Exception e)
            {
                myLog.Error("Cannot find twonkyConfigRootDir.\n" + e.Message);
            }
        }

        public static int GetTwonkyPortNumber()
        {

            try
            {
                FileInfo twonkyIniFile = new FileInfo(defaultAdminTwonkyIniFile);
                FileInfo twonkyIniFileCommon = new FileInfo(defaultAllUsersTwonkyIniFile);

                // When both files exist the more recently written one wins, with ties going to the
                // all-users copy; when the per-user file is missing, the all-users path is read
                // even if absent, and the read failure inside GetValidPortNumber returns 9000.
                if (twonkyIniFile.Exists && twonkyIniFileCommon.Exists)
                {
                    if (twonkyIniFile.LastWriteTime.CompareTo(twonkyIniFileCommon.LastWriteTime) > 0)
                        return GetValidPortNumber(defaultAdminTwonkyIniFile);
                    else
                        return GetValidPortNumber(defaultAllUsersTwonkyIniFile);
                }
                else if (twonkyIniFile.Exists)
                    return GetValidPortNumber(defaultAdminTwonkyIniFile);
                else
                    return GetValidPortNumber(defaultAllUsersTwonkyIniFile);
            }
            catch (Exception)
            {
                return DefaultPort;
            }
        }

        public static int GetTwonkyPortNumber(string fileLoc)
        {
            return GetValidPortNumber(fileLoc);
        }

        private static int GetValidPortNumber(string fileLoc)
        {
            string portLine;
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(fileLoc);

                while (!sr.EndOfStream)
                {
                    portLine = sr.ReadLine();
                    // Only the first sp: line counts: sp:9100 gives 9100, sp:70000 gives 9000, and
                    // sp:abc throws in Parse and gives 9000 through the catch.
                    if (portLine.StartsWith("sp:"))
                    {
                        string portNumberStr = portLine.Remove(0, "sp:".Length);
                        int portNumber = Int32.Parse(portNumberStr);
                        if (portNumber >= portMin && portNumber <= portMax)
                            return portNumber;
                        else
                            return TWONKY_DEFAULT_PORT;
                    }
                }
            }
            catch (Exception e)
            {
                myLog.Error(e.Message);
                return TWONKY_DEFAULT_PORT;
            }
            finally
            {
                // Runs on every exit, including the early returns, so the reader is always closed.
                if (sr != null)
                {
                    sr.Close();
                }
            }
            // Reached only when the file ends with no sp: line.
            myLog.Warn("no port info found, using default twonky port: " + TWONKY_DEFAULT_PORT);
            return TWONKY_DEFAULT_PORT;
        }

        public static int DefaultPort
        {
            get { return TWONKY_DEFAULT_PORT; }
        }

    }
}
