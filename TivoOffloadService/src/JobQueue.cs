using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using TivoCommon;
using Microsoft.Win32;

namespace TivoOffloadService
{
    // JobQueue handles queuing and threading for jobs on a per-server basis.
    // Understands Leases of threads in the running queue.
    // Allows removal of Jobs at any time.
    public class JobQueue : System.IDisposable
    {
        /// <summary>
        /// Seconds between retries; callers multiply by 1000 for Thread.Sleep.
        /// </summary>
        public static int DEFAULT_TIVO_WAIT = 60;
        private HPCommon.HpAppLog log =
            new HPCommon.HpAppLog(TivoCommon.TivoCommon.GetServiceName());

        /// <summary>
        /// Keys and values are the same job; the order comes from CopyJob's comparison, which
        /// GetNextJob depends on.
        /// </summary>
        internal SortedList<CopyJob, CopyJob> m_jobQueue = new SortedList<CopyJob,CopyJob>();
        private BackgroundWorker m_worker;
        private bool m_shutdown = false;
        private TivoNode m_parentNode = null;
        /// <summary>
        /// Counts enqueued jobs; each Release in EnqueueJob lets one GetNextJobToRun call proceed.
        /// </summary>
        private Semaphore m_semaphore = new Semaphore(0, int.MaxValue);

        public JobQueue( TivoNode n )
        {
            m_parentNode = n;
        }
        //Initializes the queue and the worker threads.
        public void Initialize()
        {
            try
            {
                m_worker = StartCopyWorker();
            }
            catch( Exception e )
            {
                log.Error("Job Queue Initialization Error!", e);
            }

        }
        //Terminates the JobQueue and clears all entries in it as well as 
        //entries in the NodeTable.
        public void Terminate()
        {
            try
            {
                // Set before cancelling so CopyWorkerDone does not restart the worker.
                m_shutdown = true;
                m_worker.CancelAsync();
                
                // Terminate the threads (Transcoding threads) by calling
                // AbortJob on each job in the job queue.
                lock( m_jobQueue )
                {
                    foreach( CopyJob job in m_jobQueue.Keys )
                    {
                        job.AbortJob();
                    }
                }

                // Note: May not clean up all entries at this point.  The threads are waiting 
                // on the response from MCML requests which may not arrive.
                // Wait a bit for the job queue to terminate and clear the queue.  The lock is
                // not held while waiting, so the jobs can change their status meanwhile.
                WaitForJobShutdown();

                lock( m_jobQueue )
                {
                    m_jobQueue.Clear();
                }
                // Wakes the worker if it waits for a job, so it sees the shutdown flag.
                m_semaphore.Release();
            }
            catch( Exception e )
            {
                log.Error( "Failed to terminate Job Queue.",e );
            }
        }

        private BackgroundWorker StartCopyWorker()
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerSupportsCancellation = true;

            worker.DoWork +=
                new DoWorkEventHandler(LookForJobs);
            worker.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(CopyWorkerDone);
            worker.RunWorkerAsync();
            return worker;
        }

        // Get the next job that needs to be run.  Not this may block
        public CopyJob GetNextJobToRun() 
        {
            // There are more jobs to be run than active threads to run jobs.
            m_semaphore.WaitOne();
            
            // One semaphore count is used per call even when no waiting job is found.
            CopyJob job = GetNextJob(JobStatus.Waiting);
            if (job == null)
            {
                return null;
            }

            // If the tivo node says we're good to go, then run the job.
            while (job.FailCount < CopyJob.MAX_FAILS)
            {
            // Up to 10 tries of DEFAULT_TIVO_WAIT each, about 10 minutes worst case, before the
            // job fails.
            MAKState ms = m_parentNode.CheckMAK();
                if (ms == MAKState.Valid)
                {
                    return job;
                }
                else if (ms == MAKState.Invalid)
                {
                    log.Error("MAK is invalid.  Failing.");
                    // The status change re-sorts the job in the queue so it is not picked as
                    // waiting again.
                    ChangeJobStatus(job, JobStatus.Failed);
                    job.ErrorCode = TivoError.TivoMAKInvalid;
                    return null;
                }
                else
                {
                    // Fail Count makes sure that eventually the copy job gets removed, even
                    // if we an error is not explicitly logged.  The user is eventually
                    // able to retry this job once the config problem is fixed.
                    // Note, in this case we have exceeded our copy Retries, and the 
                    // UI won't retry.
                    job.FailCount++;
                    log.Debug("Job not ready for Tivo=" + m_parentNode.name + ".  Waiting 60 seconds.");
                    Thread.Sleep(DEFAULT_TIVO_WAIT * 1000);
                }
            }
            log.Error("Copy job exceeded max retries waiting to start.  Failing.");
            ChangeJobStatus(job, JobStatus.Failed);
            job.ErrorCode = TivoError.GeneralError;
            return null;
        }


        //This function overrides the DoWork method of BackgroundWorker to provide
        //background thread activity to find new jobs to perform
        private void LookForJobs(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Only the shutdown flag ends this loop; CancelAsync alone is never checked.
                while (!m_shutdown && m_jobQueue != null) //continuously look for jobs to process
                {
                    CopyJob job = GetNextJobToRun();
                    // execute job if not null
                    if (job != null)
                    {
                        try
                        {   
                            // The count is reset because GetNextJobToRun may have used some tries
                            // on the MAK check.
                            job.FailCount = 0;
                            // A copy that leaves the job Waiting is retried up to 10 times, one
                            // minute apart, and then fails.
                            while (job.Status == JobStatus.Waiting && job.FailCount < CopyJob.MAX_FAILS)
                            {
                                job.PerformCopy(m_parentNode);
                                if (job.Status == JobStatus.Waiting)
                                {
                                    log.Debug("Cannot start copy from Tivo=" + m_parentNode.name + ".  Waiting 60 seconds.");
                                    Thread.Sleep(DEFAULT_TIVO_WAIT * 1000);
                                    job.FailCount++;
                                }
                            }                            
                            if (job.Status == JobStatus.Waiting)
                            {
                                log.Error("Copy job exceeded max retries.  Failing.");
                                ChangeJobStatus(job, JobStatus.Failed);
                            }
                        }
                        catch (Exception ex2)
                        {
                            log.Error("Copy worker failed uncaught exception from LookForJobs().", ex2);
                            ChangeJobStatus(job, JobStatus.Failed);
                            job.ErrorCode = TivoError.InvalidArgumentError;
                        }
                    }
                }//end while
            }
            catch (Exception ex)
            {
                log.Error("Copy worker failed.", ex);
            }
        }
        //This function is automatically called when the background workers 
        //terminate
        private void CopyWorkerDone(object sender, RunWorkerCompletedEventArgs e)
        {
            //check if the thread was cancelled or an exception was detected
            if (e.Cancelled)
                log.Info("Copy worker completed");
            else if (e.Error != null)
                log.Error("Copy worker stopped.", e.Error);
            // The worker restarts after any exit unless the queue is shutting down.
            if (!m_shutdown) StartCopyWorker();
        }

        //asynchronously stop all copy jobs in progress, waiting for a reasonable
        //amount of time for the jobs to complete
        private void WaitForJobShutdown()
        {
            try
            {
                int totalWaitCnt = CopyJob.JOB_STATUS_POLLING_FREQ;
                // The total wait is split into 10 checks; for example, 10000 gives 1000 ms per
                // check.
                int waitPeriod = totalWaitCnt / 10;//check 10 times for completion
                //keep checking until the jobQueue states all are not
                //active or an arbitrary amount of time has elapsed
                for (int cnt = 0; cnt < 10; cnt++)
                {
                    if (!AreAnyJobsActive())
                    {
                        break;
                    }
                    Thread.Sleep(waitPeriod);
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to terminate copying.", e);
            }

        }

        public void CancelCopyJob(string juid)
        {
            lock (m_jobQueue)
            {   
                CopyJob job = FindJobById(juid);
                                
                if (job != null)
                {
                    job.Abort();
                    // Removing the job makes later lookups by juid miss it.
                    m_jobQueue.Remove(job);
                }
            }
        }

        public void ClearCurrentJobs()
        {
            lock( m_jobQueue )
            {
                foreach( CopyJob job in m_jobQueue.Keys )
                {
                    job.AbortJob();
                }

                m_jobQueue.Clear();
            }
        }

        public void ChangeJobStatus( CopyJob job, JobStatus newStatus)
        {

            lock( m_jobQueue )
            {
                // Removed and re-added because the status takes part in the sort order, and a
                // key's position cannot be changed in place.
                RemoveJob(job);
                job.UpdateStatusOutOfQueue(newStatus);
                // Re-enqueueing releases the semaphore again, so the worker may wake without a
                // waiting job.
                EnqueueJob(job);
            }
        }
        public CopyJob FindJobById(string juid)
        {
            try
            {
                lock (m_jobQueue)
                {
                    foreach (CopyJob job in m_jobQueue.Keys)
                    {
                        if (job.State.Juid == juid)
                        {
                            return job;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to find Transcoding Job: " + juid, e);
            }
            return null;
        }

        public Int32 Count()
        {
            return m_jobQueue.Count;
        }

        public CopyJob GetNextJob( JobStatus status )
        {
            CopyJob jobFound = null;
            lock( m_jobQueue )
            {
                foreach( CopyJob job in m_jobQueue.Keys )
                {
                    // Returns the last job in the first run of matching statuses, per the sorted
                    // order.
                    if( job.Status == status )
                    {
                        jobFound = job;
                    }
                    else if( jobFound != null )
                    {
                        // We've already found our status 
                        // and now we've moved on to some other state.
                        break;
                    }
                }
            }
            return jobFound;
        }

        //used to add a new job into the queue
        //will block until the queue can be cleared to indicate thread safety
        //note that the node list controller also has a method to check
        //for duplicate entries amongst the list of nodes - not just the calling
        //node
        public void EnqueueJob(CopyJob job)
        {
            lock (m_jobQueue)
            {   // search for a matching job in the list
                CopyJob jobFound = FindSameJob(job);
                if (jobFound != null)
                {
                    // Finished or failed duplicates may be queued again; active or waiting ones
                    // are ignored.
                    if (jobFound.Status == JobStatus.Active || jobFound.Status == JobStatus.Waiting)
                    {
                        log.Debug("Cannot enqueue a job that is still active.");
                        return;
                    }
                }
                m_jobQueue.Add(job, job);
                job.Queue = this;
                // One release per job accepted; rejected duplicates add no count.
                m_semaphore.Release();
            }
        }

        public void RemoveJob(CopyJob job)
        {
            lock (m_jobQueue) { m_jobQueue.Remove(job); }
        }

        public CopyJob FindSameJob(CopyJob job)
        {
            lock (m_jobQueue)
            {
                foreach (CopyJob j in m_jobQueue.Keys)
                {
                    if (job.IsSameAs(j))
                    {
                        return j;
                    }
                }
            }
            return null;
        }

        // Get a copy of the state of the first 'count' elements in the list
        public List<CopyState> GetJobState(int count)
        {
            List<CopyState> liststate = new List<CopyState>();
            lock (m_jobQueue)
            {
                foreach (CopyJob job in m_jobQueue.Keys)
                {
                    // Count 0 returns empty; a negative count never reaches zero and returns every
                    // job.
                    if (count-- == 0)
                    {
                        return liststate;
                    }
                    liststate.Add(job.State);
                }
            }
            return liststate;
        }

        // Get a copy of the state for the given Juid
        public List<CopyState> GetJobState(string juid)
        {
            List<CopyState> liststate = new List<CopyState>();
            lock (m_jobQueue)
            {
                // Re-entering the same lock in FindJobById is allowed because the lock is
                // reentrant.
                CopyJob job = FindJobById(juid);
                if (job != null)
                {
                    liststate.Add(job.State);
                }
            }
            return liststate;
        }

        public bool AreAnyJobsActive()
        {
            foreach (CopyState state in GetCurrentJobState())
            {
                if (state.JobStatus == JobStatus.Active)
                {
                    return true;
                }
            }
            return false;
        }
                
        // Get a copy of all states in the list
        public List<CopyState> GetCurrentJobState()
        {
            List<CopyState> liststate = new List<CopyState>();
            lock (m_jobQueue)
            {
                foreach (CopyJob job in m_jobQueue.Keys)
                {
                    liststate.Add(job.State);
                }
            }
            return liststate;
        }

        #region IDisposable Members

        void System.IDisposable.Dispose()
        {
            if (m_semaphore != null) { m_semaphore.Close();  m_semaphore = null; }
            m_jobQueue.Clear();
        }

        #endregion
    }
}
