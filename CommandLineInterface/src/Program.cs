/*
 * Runs one command-line verb against a TiVo remote-control service and turns the outcome into the
 * process exit code. Main compares the first argument case-insensitively against each verb and
 * hands any further arguments to a handler. Every handler works through the single shared
 * RemoteInterface held in ri, prints its results to the console and returns an int. That int is -1
 * for usage errors and failures, and for the listing commands it is the number of items printed.
 * Main checks whether the MAK is set before dispatching any verb.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TivoCommon;
using System.Reflection;

namespace CommandLineInterface
{
    public class Program
    {
        /// <summary>
        /// One remote-control instance is created when the class is initialised, and every handler
        /// below calls into it, so they all see the same MAK, copy jobs and output directory.
        /// </summary>
        private static readonly RemoteInterface ri = TivoCommon.TivoCommon.GetTivoRemoteControl();

        /// <summary>
        /// Reads the tool's name and version from the running assembly's metadata. It returns
        /// nothing, so each caller picks its own exit code, which is -1 in every case here.
        /// </summary>
        static void Usage()
        {
            Console.WriteLine("");
            Console.WriteLine(Assembly.GetExecutingAssembly().GetName().Name + "  version: " + Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine("Command List ---------------------------------------------------------");
            Console.WriteLine("setmak [MAK] - Sets the Media Access Key");
            Console.WriteLine("checkmak - Checks if the MAK is valid or not");
            Console.WriteLine("ismakset - tells us whether the MAK is set.");
            Console.WriteLine("listdvrs - lists the currently discovered tivo units and their unique ID");
            Console.WriteLine("nowplaying [TivoId] - Gets the now playing list from the Tivo using the specified TivoId");
            Console.WriteLine("getfiles - Lists the files in the output directory on the MSS box.");
            Console.WriteLine("delete [FilePath] - Delete a tivo file.  Use the full path.");
            Console.WriteLine("getoutputdir - Gets the localPath of the output directory.");
            Console.WriteLine("copystatus - Displays the status of the copy operations.");
            Console.WriteLine("copyfile [TivoId] [ShowID] - Copy the file that matches the Unique ID to the local system.");
            Console.WriteLine("cancelcopy [JobId] [TivoID] - Cancel an in-progress copy.");
        }

        static int Main(string[] args)
        {
            try
            {
                // Running with no arguments prints usage and exits with -1.
                if (args != null && args.Length > 0)
                {
                    // This check runs for every verb, setmak and ismakset included. It only prints
                    // a warning, so the command still runs even when no MAK is set.
                    if (!ri.IsMAKSet())
                    {
                        Console.WriteLine("WARNING: The MAK (Media Access Key is NOT set.  The following action may fail.");
                    }

                    // The invariant-culture ignore-case comparison lets "ListDvrs" or "LISTDVRS"
                    // select the same branch.
                    if ("listdvrs".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return ListDvrs();
                    }
                    else if ("nowplaying".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        // args[1] is indexed without checking the length. If the argument is
                        // missing, the IndexOutOfRangeException is caught by the handler at the
                        // end of Main, which prints the error and usage and returns -1.
                        return NowPlaying(args[1]);
                    }
                    else if ("setmak".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return SetMAK(args[1]);
                    }
                    else if ("ismakset".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return IsMAKSet();
                    }
                    else if ("checkmak".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return CheckMAK();
                    }
                    else if ("delete".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return Delete(args[1]);
                    }
                    else if ("getfiles".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return GetFiles();
                    }
                    else if ("getoutputdir".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return GetOutputDir();
                    }
                    else if ("cancelcopy".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The argument order is job id first and TiVo id second, which matches the
                        // usage text.
                        return CancelCopy(args[1], args[2]);
                    }
                    else if ("copystatus".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        return GetCopyStatus();
                    }
                    else if ("copyfile".Equals(args[0], StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The argument order is TiVo id first and show id second, the reverse of
                        // cancelcopy.
                        return CopyFile(args[1], args[2]);
                    }
                    else
                    {
                        Usage();
                        return -1;
                    }
                }
                else
                {
                    Usage();
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a handler or from the remote interface ends up here. The
                // message and stack trace are printed, then usage, and the exit code is -1.
                Console.WriteLine("Failed to complete successfully: " + ex.Message + "\n\n" + ex.StackTrace);
                Usage();
                return -1;
            }
        }

        /// <summary>
        /// After asking for the cancel, the method reports the copy status. The exit code is
        /// therefore the number of copy jobs still listed, or 0 if none remain.
        /// </summary>
        private static int CancelCopy(string jobId, string tivoId)
        {
            Console.WriteLine("Cancelling job " + jobId);
            ri.CancelCopy(jobId, tivoId);
            return GetCopyStatus();
        }

        private static int CopyFile(string tivoId, string showId)
        {
            if (showId == null || tivoId == null)
            {
                Usage();
                return -1;
            }

            Console.WriteLine("Attempting to retrieve the file with ID: " + showId + " from Tivo: " + tivoId);
            // This only tells the user the two locations involved: the application folder and the
            // output directory reported by the remote interface.
            Console.Out.WriteLine("It will be saved to: " + TivoCommon.TivoCommon.APP_FOLDER + " and moved to: " + ri.GetOutputDir()
            + " when it finishes.");
            // A false result means the copy could not be queued. The method then skips the status
            // listing and falls through to return -1.
            bool success = ri.CopyFile(tivoId, showId);
            if (!success)
            {
                Console.WriteLine("Failed to enqueue the file.  Check logs.");
            }
            else
            {
                Console.WriteLine("File is enqueued.\n");
                // After a successful enqueue the exit code is the count of copy jobs. Exit code -1
                // is returned when enqueueing failed.
                return GetCopyStatus();
            }
            return -1;
        }

        /// <summary>
        /// The exit code equals the number of copy jobs, so three listed jobs give an exit code of
        /// 3. Each job is printed with its ToString form between separator lines.
        /// </summary>
        private static int GetCopyStatus()
        {
            IList<CopyState> theCopies = ri.GetCopyStatus();
            if (theCopies.Count > 0)
            {
                foreach (CopyState theState in theCopies)
                {
                    Console.WriteLine("----------------------------------------------------");
                    Console.WriteLine(theState.ToString());
                }
                Console.WriteLine("----------------------------------------------------");
                return theCopies.Count;
            }
            else
            {
                Console.WriteLine("No copies in progess.");
                return 0;
            }
        }

        private static int GetOutputDir()
        {
            Console.WriteLine("Tivo files are being transferred to: " + ri.GetOutputDir());
            return 0;
        }

        private static int GetFiles()
        {
            Console.WriteLine("Files located in " + ri.GetOutputDir());
            TivoError error;
            // Errors come back through the out parameter rather than an exception. The error is
            // checked before the list is used, so localFiles is never touched when an error is
            // reported.
            IList<LocalFile> localFiles = ri.GetTransferredShows(out error);
            if (error != TivoError.NoError)
            {
                Console.WriteLine("ERROR: " + error.ToString());
                return -1;
            }
            if (localFiles.Count > 0)
            {
                foreach (LocalFile theLocalFile in localFiles)
                {
                    Console.WriteLine("----------------------------------------------------");
                    Console.WriteLine(theLocalFile.ToString());
                }
                Console.WriteLine("----------------------------------------------------");
                // Like copystatus, the exit code is the number of files printed, and 0 means an
                // empty directory.
                return localFiles.Count;
            }
            else
            {
                Console.WriteLine("No files found.");
                return 0;
            }
        }

        private static int Delete(string filename)
        {
            // An empty path is rejected here, before any call to the remote interface is made.
            if (string.IsNullOrEmpty(filename))
            {
                Usage();
                return -1;
            }

            TivoError error;
            // The outcome of the delete is known only through the out error value, which is
            // checked next.
            ri.DeleteFile(filename, out error);
            if (error != TivoError.NoError)
            {
                Console.WriteLine("ERROR: " + error.ToString());
                return -1;
            }

            Console.WriteLine("File deleted successfully.");
            return 0;
        }

        private static int SetMAK(String mak)
        {
            // An empty key is rejected. Any non-empty string is passed on unchanged and echoed
            // back to the console.
            if (mak == null || mak == String.Empty)
            {
                Usage();
                return -1;
            }
            ri.SetMAK(mak);
            Console.WriteLine("Media Access Key is Set To: " + mak);
            return 0;
        }

        private static int CheckMAK()
        {
            // Write leaves the line open so that "Valid" or "Invalid" finishes the same sentence.
            // A valid key returns 1, unlike the usual 0 for success.
            Console.Out.Write("Media Access Key is ");
            if (ri.IsMAKValid())
            {
                Console.WriteLine("Valid");
                return 1;
            }
            Console.WriteLine("Invalid");
            return -1;
        }

        private static int IsMAKSet()
        {
            // The same pattern as CheckMAK: 1 when set, -1 when not set.
            Console.Out.Write("Media Access Key is ");
            if (ri.IsMAKSet())
            {
                Console.WriteLine("SET.");
                return 1;
            }
            Console.WriteLine("NOT SET!");
            return -1;
        }

        private static int NowPlaying(String tivoId)
        {
            if (tivoId == null || tivoId == String.Empty)
            {
                Usage();
                return -1;
            }

            Console.WriteLine("Retrieving Now Playing list for Tivo with ID: " + tivoId);
            // The initial value is replaced by the out argument of GetNowPlaying.
            TivoError error = TivoError.NoError;
            IList<RemoteFile> lst = ri.GetNowPlaying(tivoId, out error);
            
            if (error != TivoError.NoError)
            {
                Console.WriteLine("Error: " + error.ToString());
                return -1;
            }

            // The checks separate two cases. A null list is reported as an unknown TiVo, while an
            // empty list means the TiVo has no recordings. Both cases exit with -1.
            if (lst == null)
            {
                Console.WriteLine("TiVo with ID=" + tivoId + " was not found!");
                return -1;
            }

            if (lst.Count <= 0)
            {
                Console.WriteLine("No recordings found on this TiVo!");
                return -1;
            }

            foreach (var recording in lst)
            {
                Console.WriteLine("----------------------------------------------------");
                Console.WriteLine(recording.ToString());
            }
            Console.WriteLine("----------------------------------------------------");
            // Success returns 0 here, not the number of recordings as the other listing commands
            // do.
            return 0;
        }

        /// <summary>
        /// The exit code is the number of TiVos found, 0 when none are found.
        /// </summary>
        private static int ListDvrs()
        {
            IList<TivoDvr> Dvrs = ri.GetTivos();
            if (Dvrs.Count > 0)
            {
                Console.WriteLine("\nDiscovered " + Dvrs.Count + " TiVos");
                Console.WriteLine("---------------------------------------------------");
                // The header line labels the columns for the rows printed below, each of which is
                // the TivoDvr's ToString output.
                Console.WriteLine("TiVo:   <NAME> :  <Unique ID>  :  <IP Address>  ");
                Console.WriteLine("---------------------------------------------------");
                foreach (TivoDvr dvr in Dvrs)
                {
                    Console.WriteLine(dvr.ToString());
                }
                return Dvrs.Count;

            }
            else
            {
                Console.WriteLine("No TiVos found!");
                return 0;
            }
        }
    }
}
