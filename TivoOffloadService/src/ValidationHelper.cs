/*
 * Checks at startup whether the host server software installed on this machine is recent enough
 * and whether a fixed data folder exists, and throws an exception carrying a resource message when
 * either check fails. Validate has to run first, because it sets the static logger that
 * ValidateMSSVersion writes to.
 */
using System;
using System.Security.AccessControl;
using System.IO;
using System.Security.Principal;
using System.Security.Cryptography;
using Microsoft.Win32;
using HPCommon;

namespace TivoOffloadService
{
    internal class ValidationHelper
    {


        #region private static vars

        static HpAppLog logger;

        private static string HP_APP_DATA_ROOT_FOLDER = @"D:\folders\{6F8B59FA-07A0-46D2-B10C-034EA1B39AB0}";

        #endregion

        #region static methods

        public static void Validate(HpAppLog hpLog)
        {
            logger = hpLog;
            // The version is checked before the folder, so an incompatible version is reported
            // even when the folder is also missing.
            bool valid = ValidateMSSVersion();

            //if we cannot verify the version of the MSS install, we are not valid
            if (!valid)
            {
                throw new Exception(Properties.Resources.MsgIncompatibleServer);
            }
            //also complain if we are not in the proper OS.
            if (!Directory.Exists(HP_APP_DATA_ROOT_FOLDER))
            {
                throw new Exception(Properties.Resources.MsgNotAHPServer);
            }
        }

        /// <summary>
        /// Method to validate if the MSS installed on the machine is compatible with this service
        /// </summary>
        /// <returns>True if the installation is on a machine with proper MSS install</returns>
        public static bool ValidateMSSVersion()
        {
            bool isValid = false;
            logger.Debug("\r\nBegin required MSS version validation");
            try
            {
                RegistryKey regKey;
                // If the key is missing, regKey is null and GetValue throws; the catch below turns
                // that into false.
                regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MellaDor\HP MediaSmart Server");
                string mssVerString = (string)regKey.GetValue("Version", "");
                regKey.Close();
                logger.Debug("\r\nmssVerString = " + mssVerString);
                if (!String.IsNullOrEmpty(mssVerString))
                {
                    string[] verFields = mssVerString.Split(new char[] { '.' });
                    logger.Debug("\r\nverFields.length = " + verFields.Length);
                    // Only a version with exactly four dot-separated fields is considered. A field
                    // that is not a number makes int.Parse throw, and that also ends up as false.
                    if (verFields.Length == 4)
                    {
                        int verMajor = int.Parse(verFields[0]);
                        int verMinor = int.Parse(verFields[1]);
                        int verBuildNumber = int.Parse(verFields[2]);
                        int verRevision = int.Parse(verFields[3]);
                        logger.Debug(String.Format("\r\nverMajor={0}, verMinor={1}, verBuildNumber={2}, verRevision={3}", verMajor, verMinor, verBuildNumber, verRevision));
                        if (verMajor > 3)
                        {
                            isValid = true;
                        }
                        else if ((verMajor == 3) && (verMinor > 0))
                        {
                            isValid = true;
                        }
                        else if ((verMajor == 3) && (verMinor == 0) && (verBuildNumber > 6))
                        {
                            isValid = true;
                        }
                        else if ((verMajor == 3) && (verMinor == 0) && (verBuildNumber == 6) && (verRevision >= 31975))
                        {
                            isValid = true;
                        }
                    }
                }
                if (!isValid)
                {
                    // Log failure
                    logger.Error("\r\nFound incompatible server version: " + mssVerString);

                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and any failure counts as an incompatible
                // install.
                logger.Error("ERROR: " + ex.Message);
                isValid = false;
            }

            return isValid;
        }

        #endregion
    }
}
