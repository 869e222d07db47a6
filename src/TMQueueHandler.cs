using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Torleren.Historian.Licensing;
using Torleren.TorlerenSCADA.Reports.Tracing;

namespace Torleren.Historian.TaskManager
{
    /// <summary>
    /// Runs a set of worker threads on the task queue and holds the state they share: running tasks
    /// and licensing messages already reported.
    /// </summary>
    [Guid("7df4b5fd-d76f-4262-b24f-f39b3fd33731")]
    public class TMQueueHandler : QueueHandler
	{
		const string queueName = "private$\\HistorianTaskManager";
		const string numberOfThreadsKey = "NumberOfTaskThreads";
		const int numberOfThreadsDefault = 5;

        /// <summary>
        /// Maps a task ID to the managed thread ID running it. Every read and write locks on this
        /// dictionary.
        /// </summary>
        private Dictionary<int, int> currentlyExecutedTasks = new Dictionary<int, int>();
        private readonly LicensingManager _licensingManager;
        //The error message is used for logging license checking failure,
        //The error message list is used for saving the error message, 
        //so the same error message will be logged only once in the HistorianTaskManagerService's 
        //lifetime
        //Duplicate error message list
        //This error message list is protected under the _licensingErrorMessgeList 
        //object's single threaded access. Every other code is to acquire lock 
        //on '_licensingErrorMessgeList' before proceeding into the critical section
        //where it is protected. This is the pattern to be followed for this list.
        //APIs exposed from this object that need to modify the list, must acquire
        //lock on the object '_licensingErrorMessgeList' first, and then should go ahead
        //and modify the list.
        private ArrayList _licensingErrorMessgeList = new ArrayList();

        public Dictionary<int, int> CurrentlyExecutedTasks
        {
            get { return currentlyExecutedTasks; }
        }

        public LicensingManager LicensingManager 
        {
            get { return _licensingManager; }
        }

		/// <summary>
		/// This constructor leaves LicensingManager null. A task that uses an Oracle or OPC DA data
		/// source then throws during the license check.
		/// </summary>
		public TMQueueHandler()
            : base(queueName, numberOfThreadsKey, numberOfThreadsDefault)
		{
		}

        public TMQueueHandler(LicensingManager licensingManager)
            : base(queueName, numberOfThreadsKey, numberOfThreadsDefault)
		{
            if (licensingManager == null)
            {
                throw new ArgumentNullException("licensingManager");
            }
            _licensingManager = licensingManager;
            licensingManager.LicenseModeChanged += OnLicenseChanged;
		}

		public override void Start()
		{
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "Start():ThreadID=" + tid.ToString();
            tracer.LogEvent(methodName, 1, "Start called", TraceLevelEnum.diagnostic);

            // When stopping is already false, Start does nothing, so a second call adds no
            // threads.
            if (stopping == true)
            {
                stopping = false;

                for (int i = 0; i < threads.Length; i++)
                {
                    // Each thread has its own TaskThread and its own script control, but they all
                    // share the one queue object.
                    ThreadBase threadBase = new TaskThread(queue, this);
                    objectsOnThread[i] = threadBase;
                    threads[i] = new Thread(threadBase.Execute);
                    threads[i].Name = "Task Manager" + i.ToString();
                    threads[i].Start();
                }

                tracer.LogEvent(methodName, 2, "Task Processing started successfully", TraceLevelEnum.information);
            }
		}

		public override void Stop()
		{
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "Stop():ThreadID=" + tid.ToString();

            if (stopping == false)
            {
                stopping = true;

                for (int i = 0; i < objectsOnThread.Length; i++)
                {
                    objectsOnThread[i].Stop();
                }

                for (int i = 0; i < threads.Length; i++)
                {
                    // Each thread gets up to 3 seconds, which covers the 2-second receive timeout.
                    // A thread still running a task is aborted.
                    bool threadRunning = threads[i].Join(3000);

                    if (threadRunning == false)
                    {
                        try
                        {
                            // Abort can throw when the thread has just ended. That is ignored, so
                            // the remaining threads still get stopped.
                            threads[i].Abort();
                        }
                        catch
                        {
                        }
                    }
                }

                tracer.LogEvent(methodName, 1, "Task processing stopped successfully", TraceLevelEnum.information);
            }
		}
        /// <summary>
        /// Logs the error message to the tracer only once, if it has not been logged yet.
        /// </summary>
        /// <param name="tracer"></param>
        /// <param name="methodName"></param>
        /// <param name="briefDescription"></param>
        /// <param name="detailDescription"></param>
        public void LogLicensingErrorMessageOnlyOnce(Tracer tracer, string methodName,
            string briefDescription, string detailDescription)
        {
            bool lockAcquired = false;
            try
            {
                //Acquire lock on the arraylist so that any other thread cannot 
                //cause 'inconsistency' issues.
                Monitor.Enter(_licensingErrorMessgeList, ref lockAcquired);
                //Only log the message if it is not logged yet
                if (!_licensingErrorMessgeList.Contains(briefDescription))
                {
                    tracer.LogEvent(methodName, 1, detailDescription, TraceLevelEnum.warning);
                    //Do not catch the exception, we can let the exception debubble up as this
                    //truly is a blocking call and we need to catch if something bad is occured.
                    NamedPipeClient.WriteMessage(ComponentID.HistorianTaskManager,
                        MessageType.LicensingError, DateTime.UtcNow, briefDescription, detailDescription);
                    //Add the message after we have successfully written to the license manager's
                    //pipe.
                    _licensingErrorMessgeList.Add(briefDescription);
                }
            }
            finally
            {
                if (lockAcquired)
                {
                    Monitor.Exit(_licensingErrorMessgeList);
                }
            }
        }

        /// <summary>
        /// Clears the error message list
        /// </summary>
        private void ClearLicensingErrorMessageList()
        {
            bool lockAcquired = false;
            //Clear the already logged error list for every license change event happened.
            try
            {
                Monitor.Enter(_licensingErrorMessgeList, ref lockAcquired);
                _licensingErrorMessgeList.Clear();
            }
            finally
            {
                if (lockAcquired)
                {
                    Monitor.Exit(_licensingErrorMessgeList);
                }
            }
        }

        /// <summary>
        /// Invoked whenever license mode changes, clears the duplicate error log list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnLicenseChanged(object sender, EventArgs e)
        {
            // After a license change, each licensing error is reported again the next time it
            // happens.
            ClearLicensingErrorMessageList();
        }
    }
}
