using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using DvrStandIn;
using TivoCommon;
using TivoOffloadService;
using Xunit;

namespace Tests
{
    public class CopyTests
    {
        private static RemoteFile Recording(string dvr, string title, string url)
        {
            // Title and content URL vary per call, while the capture date is fixed. Two recordings
            // built from the same arguments are treated as the same job by the queue test below.
            return new RemoteFile(new TivoDvr { Id = dvr }) { Title = title, ContentUrl = url, CaptureDate = new DateTime(2009, 8, 5) };
        }

        [Fact]
        public void RecordingIsCopiedFromTheDvrIntoTheOutputFolder()
        {
            string dvrFolder = HPCommonTests.NewFolder();
            // The 50000-byte sample written here is the only recording in the DVR folder, so it
            // becomes entry 0 of the now-playing list.
            SampleRecording.Write(Path.Combine(dvrFolder, "nova.tivo"), SampleRecording.PublicXml("Nova", "Deep Sea", 1, "SH1", "2009-08-05T01:00:00Z"), 50000);
            new DvrServer(IPAddress.Parse("127.0.0.203"), "Den", "1234567890", dvrFolder, 0).Start();
            TivoCommon.TivoCommon.mak = "1234567890";
            TivoCommon.TivoCommon.outputDir = HPCommonTests.NewFolder();
            TivoCommon.TivoCommon.APP_FOLDER = HPCommonTests.NewFolder();
            TivoNode node = new TivoNode(IPAddress.Parse("127.0.0.203"), DateTime.Now) { identity = "6490203", name = "Den" };
            TivoError error;
            RemoteFile nova = node.GetNowPlayingList(out error)[0];
            JobQueue queue = new JobQueue(node);
            CopyJob job = new CopyJob(nova);
            queue.EnqueueJob(job);

            // Queue.Initialize is never called, so the copy runs synchronously on the test thread
            // and its outcome can be checked right away.
            job.PerformCopy(node);

            Assert.Equal(JobStatus.Complete, job.Status);
            Assert.Equal(100, job.CompletionPercent);
            // A byte-for-byte match shows the downloaded file is exactly the recording the DVR
            // served.
            Assert.Equal(File.ReadAllBytes(Path.Combine(dvrFolder, "nova.tivo")), File.ReadAllBytes(nova.ProposedDestination));
            // APP_FOLDER must be empty afterwards, so the copy leaves no working files behind.
            Assert.Empty(Directory.GetFiles(TivoCommon.TivoCommon.APP_FOLDER));
            // Once the copied file exists, a new job for the same recording is expected to pick a
            // path that differs from the one now taken.
            Assert.NotEqual(nova.ProposedDestination, new CopyJob(nova).DestinationPath);
        }

        [Fact]
        public void CopyFailsAfterTenTriesWhileTheRecordingCannotBeReached()
        {
            // Clears any synchronization context the test runner installed on this thread before
            // the queue starts its background work.
            SynchronizationContext.SetSynchronizationContext(null);
            new DvrServer(IPAddress.Parse("127.0.0.204"), "Loft", "1234567890", HPCommonTests.NewFolder(), 0).Start();
            TivoCommon.TivoCommon.mak = "1234567890";
            TivoCommon.TivoCommon.outputDir = HPCommonTests.NewFolder();
            TivoNode node = new TivoNode(IPAddress.Parse("127.0.0.204"), DateTime.Now) { identity = "6490204", name = "Loft" };
            JobQueue queue = new JobQueue(node);
            // The URL names nothing the DVR can deliver, so every attempt fails. The job is
            // expected to end as Failed with TivoOffline.
            CopyJob job = new CopyJob(Recording("6490204", "Gone", "http://127.0.0.204:18095/gone?id=1"));
            int wait = JobQueue.DEFAULT_TIVO_WAIT;
            // DEFAULT_TIVO_WAIT is static, so setting it to zero removes the pause between retries
            // for every queue. The finally block puts the old value back.
            JobQueue.DEFAULT_TIVO_WAIT = 0;
            try
            {
                queue.Initialize();
                queue.EnqueueJob(job);
                // Polls for at most 300 × 100 ms = 30 s and stops as soon as the job has failed.
                for (int i = 0; i < 300 && job.Status != JobStatus.Failed; i++)
                {
                    Thread.Sleep(100);
                }
                Assert.Equal(JobStatus.Failed, job.Status);
                Assert.Equal(TivoError.TivoOffline, job.ErrorCode);
            }
            finally
            {
                JobQueue.DEFAULT_TIVO_WAIT = wait;
                queue.Terminate();
            }
        }

        [Fact]
        public void QueueKeepsOrderRefusesDuplicatesAndCancels()
        {
            TivoCommon.TivoCommon.outputDir = HPCommonTests.NewFolder();
            // This node has no address and the queue is never initialized, so jobs only sit in the
            // queue and nothing is downloaded.
            JobQueue queue = new JobQueue(new TivoNode());
            CopyJob first = new CopyJob(Recording("A", "One", "http://127.0.0.1/download/a?id=1"));
            CopyJob second = new CopyJob(Recording("A", "Two", "http://127.0.0.1/download/b?id=2"));
            queue.EnqueueJob(first);
            queue.EnqueueJob(second);
            // Same title and URL as first, so the queue refuses it and the count stays at 2.
            queue.EnqueueJob(new CopyJob(Recording("A", "One", "http://127.0.0.1/download/a?id=1")));
            Assert.Equal(2, queue.Count());
            Assert.Same(first, queue.GetNextJob(JobStatus.Waiting));

            // A failed job is no longer next in line; the still-waiting second job takes its
            // place.
            queue.ChangeJobStatus(first, JobStatus.Failed);
            Assert.Same(second, queue.GetNextJob(JobStatus.Waiting));
            Assert.Same(second.State, queue.GetJobState(-1)[0]);
            // With first marked failed, the same recording is accepted again, which makes three
            // entries.
            queue.EnqueueJob(new CopyJob(Recording("A", "One", "http://127.0.0.1/download/a?id=1")));
            Assert.Equal(3, queue.Count());

            // An unknown id changes nothing.
            queue.CancelCopyJob("no-such-job");
            Assert.Equal(3, queue.Count());
            // Cancelling flags the job as aborting and removes it from the id lookup.
            queue.CancelCopyJob(second.State.Juid);
            Assert.True(second.IsAborting);
            Assert.Null(queue.FindJobById(second.State.Juid));
        }

        [Fact]
        public void StatusNamesAndFileNamesFollowTheRules()
        {
            // Status names match case-insensitively. An unknown name such as "paused", or null,
            // gives Waiting.
            Assert.Equal(JobStatus.Active, CopyJob.StatusFromString("active"));
            Assert.Equal(JobStatus.Complete, CopyJob.StatusFromString("COMPLETE"));
            Assert.Equal(JobStatus.Failed, CopyJob.StatusFromString("Failed"));
            Assert.Equal(JobStatus.Waiting, CopyJob.StatusFromString("paused"));
            Assert.Equal(JobStatus.Waiting, CopyJob.StatusFromString(null));

            string dir = HPCommonTests.NewFolder();
            TivoCommon.TivoCommon.outputDir = dir;
            CopyJob job = new CopyJob(Recording("A", "One", "http://127.0.0.1/download/a?id=1"));
            string free = Path.Combine(dir, "show.tivo");
            // A free path comes back unchanged.
            Assert.Equal(free, job.CheckFileName(free));
            File.WriteAllText(free, "x");
            // Once show.tivo exists, the checker returns a different name in the same folder. It
            // keeps the "show" stem and the ".tivo" extension.
            string other = job.CheckFileName(free);
            Assert.StartsWith(Path.Combine(dir, "show"), other);
            Assert.EndsWith(".tivo", other);
            Assert.NotEqual(free, other);
        }

        [Fact]
        public void DeleteRefusesPathsOutsideTheOutputFolder()
        {
            string dir = HPCommonTests.NewFolder();
            TivoCommon.TivoCommon.outputDir = Path.Combine(dir, "out");
            Directory.CreateDirectory(TivoCommon.TivoCommon.outputDir);
            // "dir/out2.tivo" begins with the same characters as the output folder "dir/out". A
            // bare string-prefix check would therefore accept it, and the test expects DeleteFile
            // to refuse it.
            string outside = Path.Combine(dir, "out2.tivo");
            File.WriteAllText(outside, "x");
            string inside = Path.Combine(dir, "out", "show.tivo");
            File.WriteAllText(inside, "x");
            TivoOffloadRemote remote = new TivoOffloadRemote();
            TivoError error;

            remote.DeleteFile(outside, out error);
            Assert.Equal(TivoError.InvalidArgumentError, error);
            // This path starts textually inside "out" but resolves to the same outside file, so it
            // must be refused too.
            remote.DeleteFile(Path.Combine(dir, "out", "..", "out2.tivo"), out error);
            Assert.Equal(TivoError.InvalidArgumentError, error);
            Assert.True(File.Exists(outside));
            remote.DeleteFile(inside, out error);
            Assert.Equal(TivoError.NoError, error);
            Assert.False(File.Exists(inside));
        }

        [Fact]
        public void CopyAnswersDvrErrors()
        {
            TivoCommon.TivoCommon.outputDir = HPCommonTests.NewFolder();
            TivoCommon.TivoCommon.APP_FOLDER = HPCommonTests.NewFolder();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18093/");
            listener.Start();
            // Answers each request with the status code named by the first path segment. For
            // "/401/", Segments[1] is "401/", which trims to "401" and gives status 401.
            Thread answer = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    context.Response.StatusCode = int.Parse(context.Request.Url.Segments[1].TrimEnd('/'));
                    context.Response.Close();
                }
            });
            // A background thread does not keep the test process alive.
            answer.IsBackground = true;
            answer.Start();
            TivoNode node = new TivoNode(IPAddress.Loopback, DateTime.Now) { name = "Den" };
            // A sid cookie that is still valid for an hour is already on the node when each copy
            // starts.
            node.sidCookie = new Cookie("sid", "1", "/", "127.0.0.1") { Expires = DateTime.UtcNow.AddHours(1) };
            Func<string, CopyJob> copy = path =>
            {
                JobQueue queue = new JobQueue(node);
                CopyJob job = new CopyJob(Recording("A", path, "http://127.0.0.1" + path + "?id=1"));
                queue.EnqueueJob(job);
                job.PerformCopy(node);
                return job;
            };
            try
            {
                CopyJob job = copy(":18093/401/");
                // 401 and 403 are final: the job fails with Unauthorized or Forbidden.
                Assert.Equal(JobStatus.Failed, job.Status);
                Assert.Equal(TivoError.Unauthorized, job.ErrorCode);
                job = copy(":18093/403/");
                Assert.Equal(JobStatus.Failed, job.Status);
                Assert.Equal(TivoError.Forbidden, job.ErrorCode);
                job = copy(":18093/503/");
                // 503 leaves the job Waiting, so it can be tried again, with ServiceUnavailable
                // recorded.
                Assert.Equal(JobStatus.Waiting, job.Status);
                Assert.Equal(TivoError.ServiceUnavailable, job.ErrorCode);
                // Nothing listens on port 18094, so the connection fails. The job stays Waiting
                // with TivoOffline.
                job = copy(":18094/none/");
                Assert.Equal(JobStatus.Waiting, job.Status);
                Assert.Equal(TivoError.TivoOffline, job.ErrorCode);
                // A session cookie without an expiry date is still good.
                node.sidCookie = new Cookie("sid", "1", "/", "127.0.0.1");
                job = copy(":18093/403/");
                Assert.Equal(TivoError.Forbidden, job.ErrorCode);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
