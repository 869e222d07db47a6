/*
 * Runs one worker loop that takes task requests from a message queue and executes each through its
 * own TaskTrigger, and offers two static database helpers used for licensing and routing. Each
 * message body holds a connection string and a task ID separated by '/'. The task ID is recorded
 * under the thread ID in the handler's shared CurrentlyExecutedTasks dictionary, so two workers do
 * not run the same task at once, and the loop's finally block removes that entry. Stop only sets a
 * flag, so the loop ends after the current receive or task returns.
 */
using Torleren.TorlerenSCADA.Reports.Interop;
using Torleren.TorlerenSCADA.Reports.Tracing;
using Torleren.Historian.Utilities;
using System;
using System.Messaging;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;

namespace Torleren.Historian.TaskManager
{
    [Guid("81CCF704-53C4-3A27-9A09-362C0DDED829")]
    public class TaskThread : ThreadBase
    {
        private string connectionString;
        private DateTime taskStart = DateTime.Now;
        private TMQueueHandler tmQueueHandler;
        private TaskTrigger taskTrigger;
        private ScriptControl scriptControl;

        public TaskThread(MessageQueue queue, TMQueueHandler tmQueueHandler) : base(queue)
        {
            this.tmQueueHandler = tmQueueHandler;

            // Each worker owns its own script control with UI turned off and hands it to its
            // TaskTrigger, which passes it to every task object it builds.
            scriptControl = new ScriptControlClass();
            
            ((IScriptControl)scriptControl).AllowUI = false;

            taskTrigger = new TaskTrigger(scriptControl, tmQueueHandler);
            // Cleared here, before the thread runs, so a Stop that comes before Execute holds.
            stopping = false;
        }

        public override void Execute()
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "Execute():ThreadID=" + tid.ToString();
            tracer.LogEvent(methodName, 1, "Execute called", TraceLevelEnum.diagnostic);

            // The flag is checked once per pass, so after Stop the thread can stay in the loop for
            // up to the two-second receive wait plus the run time of any task in progress.
            while (stopping == false)
            {
                // taskID starts at -1 so that, when the receive or the parsing fails before an ID
                // is read, the finally block looks up -1 and normally finds nothing to remove.
                int taskID = -1;
                Message msg = null;

                try
                {
                    // Workers take turns receiving by locking the shared queue object. Each
                    // receive runs in its own single-message transaction and waits at most two
                    // seconds.
                    lock (queue)
                    {
                        msg = queue.Receive(TimeSpan.FromSeconds(2), MessageQueueTransactionType.Single);
                    }

                    // A null message is logged, and the worker pauses half a second before it
                    // polls again.
                    if (msg == null)
                    {
                        tracer.LogEvent(methodName, 2, "msg received from the task queue is null. Thread sleeps for 500 milliseconds", TraceLevelEnum.information);
                        Thread.Sleep(500);
                        continue;
                    }

                    // taskID is passed by ref, so it is set before the task runs and the finally
                    // block below can clean up the dictionary even if the execution throws.
                    processMessage(msg, ref taskID, tid);
                }
                catch (MessageQueueException ex)
                {
                    switch (ex.MessageQueueErrorCode)
                    {
                        case MessageQueueErrorCode.AccessDenied:
                            tracer.LogEvent(methodName, 3, "An Access Denied error was encountered while attempting to read from the Message Queue." +
                                Environment.NewLine + Environment.NewLine +
                                "Check that the HistorianTaskManager Message Queue has the correct permissions." +
                                Environment.NewLine + Environment.NewLine +
                                ex.ToString(), TraceLevelEnum.error);
                            break;

                        // A timeout only means the queue stayed empty for two seconds. It is
                        // ignored, and the loop polls again.
                        case MessageQueueErrorCode.IOTimeout:
                            break;

                        default:
                            tracer.LogEvent(methodName, 4, ex.ToString() + Environment.NewLine + "Message Queue Error Code: " + ex.MessageQueueErrorCode, TraceLevelEnum.error);
                            break;
                    }
                }
                catch (ThreadAbortException)
                {
                    // HACK: there is no "good" solution for this.
                    // http://www.devx.com/DevX/Article/21397/0/page/2
                    // http://authors.aspalliance.com/aspx/brickbats/threadabortexception.aspx
                    // this exception is thrown from the Thread.Sleep statement.
                    // minimizing the impact of this exception as much (but not as little) is possible.
                }
                catch (Exception ex)
                {
                    tracer.LogEvent(methodName, 5, ex.ToString(), TraceLevelEnum.error);
                }
                finally
                {
                    // The entry is removed only if this thread added it. Example: thread 7 is
                    // running task 12 when thread 9 receives a second message for task 12; thread
                    // 9 skips the task, and its finally block sees 7 stored, so it leaves the
                    // entry alone.
                    lock (tmQueueHandler.CurrentlyExecutedTasks)
                    {
                        if (tmQueueHandler.CurrentlyExecutedTasks.ContainsKey(taskID) && tmQueueHandler.CurrentlyExecutedTasks[taskID] == tid)
                        {
                            tmQueueHandler.CurrentlyExecutedTasks.Remove(taskID);
                        }
                    }

                    // The message is disposed here whether it was processed, skipped or failed.
                    if (msg != null)
                    {
                        msg.Dispose();
                    }
                }
            }
        }

        public override void Stop()
        {
            stopping = true;
        }

        private void processMessage(Message msg, ref int taskID, int threadID)
        {
            string methodName = "processMessage():ThreadID=" + threadID.ToString();
            tracer.LogEvent(methodName, 1, "Processing a msg", TraceLevelEnum.diagnostic);

            // The body must be a string in the form connectionString/taskID. Parts after the
            // second are ignored, and a missing or non-numeric ID throws, which Execute logs.
            // Example: the body "X/42" gives taskID 42.
            string body = (string)msg.Body;
            tracer.LogEvent(methodName, 2, "msg body received", TraceLevelEnum.diagnostic);

            string[] parts = body.Split('/');
            connectionString = parts[0];
            taskID = int.Parse(parts[1]);

            bool isTaskAddedToDict = false;

            // The check and the add happen under one lock, so two workers holding the same task ID
            // cannot both claim it. The one that loses skips the message without running the task.
            lock (tmQueueHandler.CurrentlyExecutedTasks)
            {
                if (tmQueueHandler.CurrentlyExecutedTasks.ContainsKey(taskID) == false)
                {
                    tmQueueHandler.CurrentlyExecutedTasks.Add(taskID, threadID);
                    isTaskAddedToDict = true;
                }
            }

            if (isTaskAddedToDict)
            {
                tracer.LogEvent(methodName, 3, "Executing task id = " + taskID.ToString(), TraceLevelEnum.information);
                executeTask(taskID);
            }
        }

        private void executeTask(int taskID)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "executeTask():ThreadID=" + tid.ToString();

            try
            {
                // Any exception from the task run is logged here with the task ID and goes no
                // further, so Execute's own handlers see only queue and parsing errors.
                taskTrigger.ExecuteTask(taskID);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                tracer.LogEvent("executeTask " + taskID.ToString(), 1, ex.ToString(), TraceLevelEnum.error);
            }
        }

        /// <summary>
        /// Reads the type of the data source whose ID is stored in the task's
        /// DestinationDataSourceID property; IDs are compared as varchar because property values
        /// are text. If the task has no such property, ExecuteScalar returns null and unboxing it
        /// throws NullReferenceException, which is turned into ArgumentException. A row with a null
        /// TypeID yields DBNull, and the resulting InvalidCastException passes through unchanged.
        /// </summary>
        static public DataSourceType GetDestinationDatasourceType(SqlConnection conn, int taskID)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "GetDestinationDatasourceType():ThreadID=" + tid.ToString();

            string query = "SELECT tb_DataSources.TypeID AS TypeID " +
                           "FROM tb_DataSources RIGHT OUTER JOIN " +
                           "tb_TaskProperties ON CONVERT(varchar(2048), " +
                           "tb_DataSources.ID) = tb_TaskProperties.[Value] " +
                           "WHERE (tb_TaskProperties.TaskID = " + taskID + ") AND " +
                           "(tb_TaskProperties.Name = 'DestinationDataSourceID')";

            using (SqlCommand cmd = new SqlCommand(query, conn))
            {
                try
                {
                    int id = (int)cmd.ExecuteScalar();
                    return (DataSourceType)id;
                }
                catch (NullReferenceException)
                {
                    throw new ArgumentException("TaskID");
                }
            }
        }

        /// <summary>
        /// Counts the task's source and destination properties whose value is the ID of a data
        /// source of the given type; a count above zero means that type is involved.
        /// </summary>
        static public bool IsDataSourceInvolved(SqlConnection sqlConnection, int taskID,
                                                            DataSourceType dataSourceType)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "IsDataSourceInvolved():ThreadID=" + tid.ToString();
       
            // result starts as true, so if the query fails the error is logged under the Licensing
            // registry section and the type is still reported as involved, which sends the task
            // through the license check.
            bool result = true;

            int dsType = (int)dataSourceType;

            string query = "Select count(*) " +
                           "From tb_TaskProperties " +
                           "Where TaskID=" + taskID.ToString() +
                           " And (Name='SourceDataSourceID' Or Name='DestinationDataSourceID') And (Value In " +
                               "(Select Cast(ID As Varchar) From tb_DataSources Where TypeID=" + dsType.ToString() + "))";

            try
            {
                using (SqlCommand sqlCommand = new SqlCommand(query, sqlConnection))
                {
                    int count = (int)sqlCommand.ExecuteScalar();

                    result = (count > 0);
                }
            }
            catch (Exception ex)
            {
                Tracer tracer = new Tracer(typeof(TaskThread));
                tracer.RegistrySection = "Licensing";

                string text = "Error determining whether the Oracle data source is involved."
                              + Environment.NewLine + "Exception(s):" + Environment.NewLine + ex.ToString();
                tracer.LogEvent(methodName, 1, text, TraceLevelEnum.error);
            }
        
            return result;
        }
    }
}
