/*
 * Tests TivoSeriesManager: when two series count as equal, recognizing episodes already
 * transferred or in progress, saving followed series to SEASON_XML_PATH, and the series check that
 * queues new episodes. Each test builds managers through the non-public constructor. Reflection
 * then sets private fields and calls the timer handler, so no DVR query or timer wait is needed. A
 * fresh SEASON_XML_PATH per test keeps the saved series of one test out of another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using DvrStandIn;
using TivoCommon;
using TivoOffloadService;
using Xunit;

namespace Tests
{
    public class SeriesTests
    {
        private static TivoSeriesManager NewManager()
        {
            // The true argument lets Activator use the non-public constructor, which yields a
            // separate instance each call.
            return (TivoSeriesManager)Activator.CreateInstance(typeof(TivoSeriesManager), true);
        }

        private static RemoteFile Episode(string dvr, string title, long number, string episodeTitle, DateTime captured)
        {
            // IsEpisodeInSeries is true only for numbers ≥ 0. The URL joins the number and the
            // episode title, so episode 2 "Volcano" ends in "id=2Volcano".
            return new RemoteFile(new TivoDvr { Id = dvr }) { Title = title, SeriesId = "SH1", EpisodeNumber = number, IsEpisodeInSeries = number >= 0,
                EpisodeTitle = episodeTitle, CaptureDate = captured, ContentUrl = "http://127.0.0.1/download/x?id=" + number + episodeTitle };
        }

        [Fact]
        public void SeriesMatchOnIdOrTitle()
        {
            // Two series are equal when their ids match or their titles match case-insensitively.
            // A different id and title, or a plain string, is not equal.
            Assert.Equal(new TivoSeries("SH1", "Nova"), new TivoSeries("SH1", ""));
            Assert.Equal(new TivoSeries("SH1", "Nova"), new TivoSeries("SH2", "NOVA"));
            Assert.NotEqual(new TivoSeries("SH1", "Nova"), new TivoSeries("SH2", "Frontline"));
            Assert.False(new TivoSeries("SH1", "Nova").Equals("SH1"));
        }

        [Fact]
        public void TransferredEpisodesAreKnownByNumberTitleOrDate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "series-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Func<string, int, string, LocalFile> local = (title, number, episode) =>
            {
                string path = Path.Combine(dir, Guid.NewGuid() + ".tivo");
                SampleRecording.Write(path, SampleRecording.PublicXml(title, episode, number, "SH1", "2009-08-05T01:00:00Z"), 10);
                TivoError error;
                return new LocalFile(path, out error);
            };
            // Three transferred files: Nova episode 2 "Volcano", Frontline with no number and
            // titled "Votes", and Nature with neither a number nor an episode title.
            List<LocalFile> done = new List<LocalFile> { local("Nova", 2, "Volcano"), local("Frontline", -1, "Votes"), local("Nature", -1, "") };
            DateTime captured = done[2].CaptureDate;
            TivoSeriesManager manager = NewManager();

            // Title (any case) plus number is enough, even when the episode titles differ.
            Assert.True(manager.IsEpisodeAlreadyTransferred(Episode("A", "nova", 2, "Other", DateTime.Now), done));
            // The same episode title under a different number is not a match.
            Assert.False(manager.IsEpisodeAlreadyTransferred(Episode("A", "Nova", 3, "Volcano", DateTime.Now), done));
            // Against a transferred file with no number, the episode title decides,
            // case-insensitively.
            Assert.True(manager.IsEpisodeAlreadyTransferred(Episode("A", "Frontline", 7, "VOTES", DateTime.Now), done));
            // With no number and no episode title, only an equal capture date matches; one day
            // later is not a match.
            Assert.True(manager.IsEpisodeAlreadyTransferred(Episode("A", "Nature", -1, "", captured), done));
            Assert.False(manager.IsEpisodeAlreadyTransferred(Episode("A", "Nature", -1, "", captured.AddDays(1)), done));

            CopyState copying = new CopyState { File = Episode("A", "Nova", 4, "Storms", DateTime.Now) };
            // A copy in progress matches on title and number even when the episode comes from
            // another DVR.
            Assert.True(manager.IsEpisodeTransferInProgress(Episode("B", "Nova", 4, "", DateTime.Now), new List<CopyState> { copying }));
            Assert.False(manager.IsEpisodeTransferInProgress(Episode("B", "Nova", 5, "", DateTime.Now), new List<CopyState> { copying }));
        }

        [Fact]
        public void FollowedSeriesAreSavedAndLoaded()
        {
            TivoCommon.TivoCommon.SEASON_XML_PATH = Path.Combine(Path.GetTempPath(), "series-" + Guid.NewGuid().ToString("N") + ".xml");
            // Each new manager reads the saved file, so the series recorded by earlier instances
            // are visible.
            NewManager().RecordSeries(new TivoSeries("SH1", "Nova"));
            NewManager().RecordSeries(new TivoSeries("SH2", "Frontline"));
            Assert.True(NewManager().IsSeriesBeingOffloaded(new TivoSeries("SH1", "")));
            Assert.Equal(2, NewManager().NumOfSeries);

            // Cancelling by id alone, with an empty title, removes Nova and keeps Frontline.
            NewManager().CancelRecordSeries(new TivoSeries("SH1", ""));
            Assert.False(NewManager().IsSeriesBeingOffloaded(new TivoSeries("SH1", "Nova")));
            Assert.True(NewManager().IsSeriesBeingOffloaded(new TivoSeries("SH2", "Frontline")));
        }

        [Fact]
        public void SeriesCheckCopiesNewEpisodesButNotOnesStillRecording()
        {
            TivoCommon.TivoCommon.SEASON_XML_PATH = Path.Combine(Path.GetTempPath(), "series-" + Guid.NewGuid().ToString("N") + ".xml");
            TivoCommon.TivoCommon.outputDir = Path.Combine(Path.GetTempPath(), "series-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(TivoCommon.TivoCommon.outputDir);
            TivoNode node = new TivoNode(IPAddress.Parse("127.0.0.252"), DateTime.Now) { identity = "6490252", name = "Attic" };
            RemoteFile recorded = Episode("6490252", "Nova", 1, "Deep Sea", DateTime.Now);
            RemoteFile recording = Episode("6490252", "Nova", 2, "Volcano", DateTime.Now);
            // An episode still marked as recording must not be queued.
            recording.CustomIcon = CustomIcon.RECORDING;
            BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
            // Setting the now-playing list and a queue that was never initialized stands in for a
            // DVR query and keeps the jobs waiting for inspection.
            typeof(TivoNode).GetField("m_nowPlaying", field).SetValue(node, new List<RemoteFile> { recorded, recording });
            typeof(TivoNode).GetField("m_jobQueue", field).SetValue(node, new JobQueue(node));
            // The node list manager is a shared instance, so this node is removed again in
            // finally.
            List<TivoNode> nodes = (List<TivoNode>)typeof(TivoNodeListManager).GetField("nodes", field).GetValue(TivoNodeListManager.GetInstance());
            nodes.Add(node);
            TivoSeriesManager manager = NewManager();
            manager.RecordSeries(new TivoSeries("SH1", "Nova"));
            manager.CheckForSeriesShows();
            System.Timers.Timer timer = (System.Timers.Timer)typeof(TivoSeriesManager).GetField("seriesCheckTimer", field).GetValue(manager);
            try
            {
                // Runs one series check directly instead of waiting for the timer.
                typeof(TivoSeriesManager).GetMethod("SeriesCheckTimer_Elapsed", field).Invoke(manager, new object[] { null, null });

                // A check that fails, here on a removed output folder, still starts the timer again.
                manager.StopSeriesChecks();
                TivoCommon.TivoCommon.outputDir = Path.Combine(TivoCommon.TivoCommon.outputDir, "removed");
                // Forcing a rescan of the missing folder makes the next check fail.
                TivoFileManager.GetInstance().ForceScanOnNextRequest();
                typeof(TivoSeriesManager).GetMethod("SeriesCheckTimer_Elapsed", field).Invoke(manager, new object[] { null, null });
                Assert.True(timer.Enabled);
            }
            finally
            {
                manager.StopSeriesChecks();
                nodes.Remove(node);
            }

            // Only "Deep Sea" is queued: the recording episode is skipped, and the failed second
            // check added nothing.
            List<CopyState> queued = node.GetAllJobStates();
            Assert.Single(queued);
            Assert.Equal("Deep Sea", queued[0].File.EpisodeTitle);
        }
    }
}
