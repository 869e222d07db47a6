/*
 * Runs a pool of EventThread workers that all read the same event queue, each on its own named
 * thread. Start and Stop both treat the stopping flag as the running state, so each acts only from
 * the opposite state, and a repeated call does nothing. Stop signals every worker first, then
 * waits for each one and disposes it, and only then closes the shared queue.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;
using System.Messaging;
using Torleren.TorlerenSCADA.Reports.Tracing;

#endregion

namespace Torleren.Historian.TaskManager
{
    /// <summary>
    /// Handles Events received on the queue
    /// and delegates this to the EventThread
    /// to execute queue level actions(subscriptions)
    /// </summary>
    [Guid("942CCE08-FEE5-43a5-9D64-9A0D04969A70")]
    public class ESQueueHandler : QueueHandler
    {
        #region Private Constants

        private const string queueName = @"private$\HistorianEventService";
        private const string numberOfThreadsKey = "NumberOfEventThreads";
        private const int numberOfThreadsDefault = 5;

        #endregion

        #region Constructors

        public ESQueueHandler() : base(queueName, numberOfThreadsKey, numberOfThreadsDefault)
        { }

        #endregion
        

        #region Public Methods

        /// <summary>
        /// Start processing events
        /// </summary>
        public override void Start()
        {
            int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "Start():ThreadID=" + threadID.ToString();
            tracer.LogEvent(methodName, 1, "Start called", TraceLevelEnum.Detailed);

            if (stopping)
            {
                stopping = false;

                for (int i = 0; i < threads.Length; i++)
                {
                    // Every worker gets the same queue object, and EventThread uses a lock on it
                    // so only one worker receives at a time.
                    ThreadBase eventThread = new EventThread(this, queue);
                    objectsOnThread[i] = eventThread;
                    // The thread runs the worker's Execute loop, which keeps going until the
                    // worker's own Stop sets its flag.
                    threads[i] = new System.Threading.Thread(eventThread.Execute);
                    threads[i].Name = "Event Subscriber" + i.ToString();
                    threads[i].Start();
                }

                tracer.LogEvent(methodName, 3, "Event processing started successfully", TraceLevelEnum.Info);
            }
        }

        /// <summary>
        /// Stop processing events
        /// </summary>
        public override void Stop()
        {
            int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "Stop():ThreadID=" + threadID.ToString();
            
            if (!stopping)
            {
                stopping = true;

                // All workers are told to stop before any join, so they wind down together rather
                // than one after another.
                for (int i = 0; i < objectsOnThread.Length; i++)
                    objectsOnThread[i].Stop();

                for (int i = 0; i < threads.Length; i++)
                {
                    // Waits at most 3 s per worker, so five slow workers can hold Stop for up to
                    // about 15 s.
                    bool ret = threads[i].Join(3000); //Blocks

                    if (!ret)
                    {
                        try
                        {
                            // A worker still busy after the wait is aborted, and any exception
                            // from Abort is ignored so the remaining workers are still handled.
                            threads[i].Abort();
                        }
                        catch { }
                    }

                    // Each worker's own handle to the task manager queue is released with it.
                    ((EventThread)objectsOnThread[i]).Dispose();
                }

                // Closed only after every worker has been joined or aborted, so no receive is
                // still using it.
                queue.Close();
                queue.Dispose();

                tracer.LogEvent(methodName, 1, "Event processing stopped successfully", TraceLevelEnum.Info);
            }
        }
        #endregion
    }
}
