/*
 * Tests HPCommon helpers: the run-status file, numbered temporary files, Twonky port parsing,
 * ServerCommand's XML round trip and the assembly resolver. It also holds NewFolder, which the
 * other test classes use. The assembly-wide attribute turns off parallel test runs, because tests
 * in this project share static state such as the TivoCommon fields, TemporaryFolders.Instance and
 * Console.Out.
 */
using System;
using System.IO;
using System.Reflection;
using HPCommon;
using HPCommon.Messaging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class HPCommonTests
    {
        /// <summary>
        /// Each call makes a new, empty folder under the temp path, named with a 32-hex-digit GUID,
        /// so no two tests share files. The folders are not deleted afterwards.
        /// </summary>
        internal static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "hptest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void StatusFileRecordsSuccessPartialAndErrorRuns()
        {
            // The "status" subfolder is not created here, so the first write has to create it.
            string file = Path.Combine(NewFolder(), "status", "run.xml");

            AppStatusAccess run = new AppStatusAccess("test", file);
            run.RecordStatus("copied 3 files");
            run.RecordFinalStatus("backup");
            // A separate reader loads what the writer saved. Later runs reuse this reader and call
            // ReadStatusFile again to reload the file.
            AppStatusAccess read = new AppStatusAccess("test", file);
            read.ReadStatusFile();
            Assert.Equal(AppStatusAccess.StatusVal.StatusSuccess, read.LastRunStatus);
            // On success, the recorded messages come first, then "<name>: Success". LastError
            // reads "None".
            Assert.Equal(new[] { "copied 3 files", "backup: Success" }, read.LastRunMessages.ToArray());
            Assert.Equal("None", read.LastError);

            run = new AppStatusAccess("test", file);
            // A non-fatal error turns the run into a partial success and sets LastError to the
            // error's code.
            run.RecordError("E1", "one file failed");
            run.WriteCurStatus();
            run.RecordFinalStatus("backup");
            read.ReadStatusFile();
            Assert.Equal(AppStatusAccess.StatusVal.StatusPartial, read.LastRunStatus);
            Assert.Equal("E1", read.LastError);
            Assert.Equal("backup: Partial Success", read.LastRunMessages[read.LastRunMessages.Count - 1]);

            run = new AppStatusAccess("test", file);
            run.RecordFatalError("E2", "disk gone");
            run.WriteCurStatus();
            // With a null name, the closing message is just "Error" rather than "name: Error".
            run.RecordFinalStatus(null);
            read.ReadStatusFile();
            Assert.Equal(AppStatusAccess.StatusVal.StatusError, read.LastRunStatus);
            Assert.Equal("disk gone", read.LastErrorMessage);
            Assert.Equal("Error", read.LastRunMessages[read.LastRunMessages.Count - 1]);

            // A later error of the same run keeps it an error.
            run = new AppStatusAccess("test", file);
            run.RecordFatalError("E2", "disk gone");
            run.RecordError("E3", "one file failed");
            run.RecordFinalStatus(null);
            read.ReadStatusFile();
            Assert.Equal(AppStatusAccess.StatusVal.StatusError, read.LastRunStatus);

            // The first run with no status file yet saves its extras.
            string first = Path.Combine(NewFolder(), "first.xml");
            run = new AppStatusAccess("test", first);
            run.RecordExtraEntry("Copied", "3");
            run.RecordFinalStatus("backup");
            read = new AppStatusAccess("test", first);
            read.ReadStatusFile();
            Assert.Equal("Copied", ((ExtraSectionEntry)read.LastRunExtras[0]).SectionName);
            Assert.Equal("3", ((ExtraSectionEntry)read.LastRunExtras[0]).Value);

            // A write that fails leaves the file free for the next run.
            run = new AppStatusAccess("test", first);
            // A name with spaces cannot be an XML element name, so WriteStatusFile returns false.
            // A later run writing to the same file is still expected to succeed.
            run.RecordExtraEntry("not an element name", "x");
            Assert.False(run.WriteStatusFile());
            new AppStatusAccess("test", first).RecordFinalStatus("backup");
            read.ReadStatusFile();
            Assert.Equal("backup: Success", read.LastRunMessages[0]);
        }

        [Fact]
        public void TemporaryFilesAreNumberedAndTheFolderIsEmptiedOnAssignment()
        {
            string dir = NewFolder();
            // Numbers have five digits, and an empty folder starts at 00001.
            Assert.Equal("00001", TemporaryFolders.GetNextFileNumber(dir, "Temp_", ".tmp"));
            File.WriteAllText(Path.Combine(dir, "Temp_00007.tmp"), "x");
            // A name with a non-numeric part, plus the nested folders below, sit in the folder
            // before the path is assigned.
            File.WriteAllText(Path.Combine(dir, "Temp_abc.tmp"), "x");
            Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));

            // Assigning the path deletes everything in the folder, nested subfolders included.
            TemporaryFolders.Instance.TempDirectoryPath = dir;

            Assert.Empty(Directory.GetFileSystemEntries(dir));
            Assert.Equal("Temp_00001.tmp", TemporaryFolders.Instance.CreateTemporaryFile().Name);
            File.WriteAllText(Path.Combine(dir, "Temp_00007.tmp"), "x");
            // The next number is one past the highest one on disk, not one past the last file
            // created. With 00001 and 00007 present, the next is 00008.
            Assert.Equal("Temp_00008.tmp", TemporaryFolders.Instance.CreateTemporaryFile().Name);

            // A folder that cannot be created gives no file.
            TemporaryFolders.Instance.TempDirectoryPath = Path.Combine(dir, "Temp_00007.tmp", "sub");
            Assert.Null(TemporaryFolders.Instance.CreateTemporaryFile());
        }

        [Fact]
        public void TwonkyPortComesFromTheFirstSpLineWithinRange()
        {
            string dir = NewFolder();
            Func<string, int> port = text =>
            {
                string file = Path.Combine(dir, Guid.NewGuid() + ".info");
                File.WriteAllText(file, text);
                return TwonkyConfigParser.GetTwonkyPortNumber(file);
            };
            // Only the first "sp:" line counts, so 9100 wins over 9200.
            Assert.Equal(9100, port("name:x\nsp:9100\nsp:9200\n"));
            // Port 65535, port 0, a non-number, no "sp:" line at all, or a missing file each fall
            // back to DefaultPort.
            Assert.Equal(TwonkyConfigParser.DefaultPort, port("sp:65535\n"));
            Assert.Equal(TwonkyConfigParser.DefaultPort, port("sp:0\n"));
            Assert.Equal(TwonkyConfigParser.DefaultPort, port("sp:abc\n"));
            Assert.Equal(TwonkyConfigParser.DefaultPort, port("nothing here\n"));
            Assert.Equal(TwonkyConfigParser.DefaultPort, TwonkyConfigParser.GetTwonkyPortNumber(Path.Combine(dir, "missing")));
        }

        [Fact]
        public void ServerCommandSurvivesItsXmlForm()
        {
            ServerCommand cmd = new ServerCommand();
            cmd.TargetApp = "backup";
            // Characters that XML escapes (<, > and &) have to come back unchanged.
            cmd.Command = "start <now> & go";
            cmd.Parameters.Add("share", "Recorded TV");
            cmd.Parameters.Add("mode", "full");

            ServerCommand back = ServerCommand.FromXml(cmd.ToString());

            Assert.Equal("backup", back.TargetApp);
            Assert.Equal("start <now> & go", back.Command);
            Assert.Equal("Recorded TV", back.Parameters["share"]);
            Assert.Equal("full", back.Parameters["mode"]);
            // FromXml still returns an object for this shape, but its Command is null, so this
            // layout does not supply the command.
            Assert.Null(ServerCommand.FromXml("<ServerCommand><Command>x</Command></ServerCommand>").Command);
        }

        [Fact]
        public void AssemblyResolverLoadsFromAnAddedPath()
        {
            string dir = NewFolder();
            // The copy has a different file name but is still the HPCommon assembly.
            File.Copy(typeof(ServerCommand).Assembly.Location, Path.Combine(dir, "Copied.dll"));
            AssemblyResolver resolver = new AssemblyResolver();
            ResolveEventArgs args = new ResolveEventArgs("Copied, Version=1.0.0.0, Culture=neutral");

            // The resolver finds nothing until its folder is added. After that, it locates
            // Copied.dll from the simple name in the request, and the loaded assembly reports its
            // real name, HPCommon.
            Assert.Null(resolver.Resolve(null, args));
            resolver.AddPath(dir);
            Assembly found = resolver.Resolve(null, args);
            Assert.NotNull(found);
            Assert.Equal("HPCommon", found.GetName().Name);
        }
    }
}
