/*
 * Runs one task by ID. It looks up the task's type, checks licensing when the task uses an Oracle
 * or OPC DA data source, builds the matching task object and executes it. The task's start,
 * success and error events become messages on the local HistorianEventService queue. ExecuteTask
 * resets the per-run state (taskSuccess, the TaskTracer timings and the TaskEvents lists) before
 * anything else, and the event handlers read that state, so one instance handles one task at a
 * time. License failures go through the queue handler, which logs each distinct message once until
 * the license mode changes.
 */
using System;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Messaging;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Torleren.TorlerenSCADA.Reports.Interop;
using Torleren.TorlerenSCADA.Reports.Tracing;
using Torleren.Historian.Licensing;
using Torleren.Historian.Utilities;

namespace Torleren.Historian.TaskManager
{
	[Guid("85BD073E-947B-3260-995B-275D37B8B64A")]
	[Serializable()]
	public class TaskTrigger
	{
		/// <summary>
		/// Read once at construction. This string, not the one in the received message, is given to
		/// every task and put in front of every event message.
		/// </summary>
		string connectionString = DataAccess.GetConnectionString();
		/// <summary>
		/// Each event message is the connection string, this delimiter and an event ID, the same
		/// layout TaskThread splits its task messages on.
		/// </summary>
		string messageDelimiter = "/";
		TaskEvents taskEvents;
		TaskTracer taskTracer;
		bool taskSuccess;
		Tracer		tracer;
		ScriptControl	scriptControl;
        TMQueueHandler tmQueueHandler;

        public TaskTrigger(ScriptControl scriptCtl, TMQueueHandler tmQueueHandler)
		{
			taskTracer = new TaskTracer();
			scriptControl = scriptCtl;
            this.tmQueueHandler = tmQueueHandler;

			tracer = new Tracer(this.GetType());
			tracer.RegistrySection = Constants.TASK_MANAGER;
		}
		
		/// <summary>
		/// Returns true only if the task raised TaskSucceeded during this call. A task that is not
		/// allowed to run, has no matching type or never reports success leaves it false. The
		/// connection stays open for the whole run and serves TaskEvents, the type lookup and the
		/// license checks, while the task itself gets the connection string.
		/// </summary>
		public bool ExecuteTask(int taskID)
		{
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "ExecuteTask():ThreadID=" + tid.ToString();
            
			taskSuccess = false;
			taskTracer.TaskID = taskID;
			taskTracer.SetTaskCalled();

			using (SqlConnection conn = new SqlConnection(ConnectionString.RemoveProvider(connectionString)))
			{
				conn.Open();

				// Events are loaded before the task runs, so the handlers find the lists for this
				// task ID.
				taskEvents = new TaskEvents(conn, taskID);

                string strSQL = "Select TypeID from tb_Tasks where ID = " + taskID.ToString();

                using (SqlCommand cmd = new SqlCommand(strSQL, conn))
                {
                    // A task ID with no row in tb_Tasks makes ExecuteScalar return null and the
                    // cast throw, so nothing runs and the exception reaches the caller.
                    int taskTypeID = (int)cmd.ExecuteScalar();
                    TaskType type = (TaskType)taskTypeID;

                    ExecuteCustomTask(conn, taskID, type); 
                }
			}

            return taskSuccess;
		}

        /// <summary>
        /// Returns true only when the product license matches, its version matches, it is current
        /// and the given connectivity option is licensed. Any other outcome logs through
        /// LogLicensingErrorMessageOnlyOnce, keyed by the short error text, so repeated checks with
        /// the same cause add nothing until the license mode changes. For a type other than Oracle
        /// or OpcDA the texts stay empty and isLicensed stays false.
        /// </summary>
        private bool DataSourceConnectivityLicenseCheck(DataSourceType dataSourceType)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "DataSourceConnectivityLicenseCheck():ThreadID=" + tid.ToString();

            // if validation has passed, this serves as the return value.
            bool result = false;

            bool isLicensed = false;
            string detailedTextFormat = string.Empty;
            string licenseMatchError = string.Empty;
            string briefErrorDescription = string.Empty;

            switch (dataSourceType)
            {
                case DataSourceType.Oracle:
                    {
                        detailedTextFormat = Torleren.Historian.TaskManager.Properties.Resources.OracleConnectivityNotAllowed;
                        licenseMatchError = Torleren.Historian.TaskManager.Properties.Resources.OracleConnectivityDisabled;
                        isLicensed = tmQueueHandler.LicensingManager.OracleLicensed;
                    }
                    break;
                case DataSourceType.OpcDA:
                    {
                        detailedTextFormat = Torleren.Historian.TaskManager.Properties.Resources.OpcDAConnectivityNotAllowed;
                        licenseMatchError = Torleren.Historian.TaskManager.Properties.Resources.OpcDAConnectivityDisabled;
                        isLicensed = tmQueueHandler.LicensingManager.OpcDALicensed;
                    }
                    break;

            }

            // if one of the conditions below fails, the only valid case left is either demo or mini.
            if (tmQueueHandler.LicensingManager.ProductLicenseMatch && tmQueueHandler.LicensingManager.ProductVersionLicenseMatch &&
                tmQueueHandler.LicensingManager.LicenseIsCurrent)
            {
                if (isLicensed == true)
                {
                    result = true;
                }
                else
                {
                    // Despite its name, briefErrorDescription holds the longer text, the short
                    // text plus a newline plus the details, and is passed as the detail argument;
                    // the short text alone is the key.
                    briefErrorDescription = licenseMatchError + Environment.NewLine + detailedTextFormat;
                    tmQueueHandler.LogLicensingErrorMessageOnlyOnce(tracer, methodName,
                        licenseMatchError, briefErrorDescription);
                }
            }
            else
            {
                // The mode comes from the counts of enabled historised tags and alarms; any mode
                // other than Mini is reported as Demo.
                LicensingManager.LicenseMode licenseMode = LicensingManagerDataService.MiniOrDemoMode(tmQueueHandler.LicensingManager.HistorianInfo.TotalEnabledHistorisedTags,
                    tmQueueHandler.LicensingManager.HistorianInfo.TotalEnabledHistorisedAlarms);

                //Mini mode
                if (licenseMode == LicensingManager.LicenseMode.Mini)
                    licenseMatchError = licenseMatchError + " " + Torleren.Historian.TaskManager.Properties.Resources.InMiniMode;
                //Demo mode
                else
                    licenseMatchError = licenseMatchError + " " + Torleren.Historian.TaskManager.Properties.Resources.InDemoMode;

                briefErrorDescription = licenseMatchError + Environment.NewLine + detailedTextFormat;
                tmQueueHandler.LogLicensingErrorMessageOnlyOnce(tracer, methodName,
                    licenseMatchError, briefErrorDescription);
            }

            return result;
        }

        /// <summary>
        /// Oracle is checked before OPC DA, so a task that uses both is judged on the Oracle
        /// license alone. A task that uses neither is allowed without any license check.
        /// </summary>
        private bool TaskIsAllowedToExecute(SqlConnection sqlConnection, int taskID)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "TaskIsAllowedToExecute():ThreadID=" + tid.ToString();

            bool result = true;

            bool oracleDataSource = TaskThread.IsDataSourceInvolved(sqlConnection, taskID, DataSourceType.Oracle);
            bool opcDADataSource = TaskThread.IsDataSourceInvolved(sqlConnection, taskID, DataSourceType.OpcDA);

            if (oracleDataSource)
            {
                result = DataSourceConnectivityLicenseCheck(DataSourceType.Oracle);
            }
            else if (opcDADataSource)
            {
                result = DataSourceConnectivityLicenseCheck(DataSourceType.OpcDA);
            }

            return result;
        }

        /// <summary>
        /// The task type picks the class to build, and for an alarm upload the destination data
        /// source type chooses between SQL Server and Oracle. Any type or destination with no case
        /// leaves task null, so nothing runs and no event message or history row is produced.
        /// </summary>
        private void ExecuteCustomTask(SqlConnection conn, int taskID, TaskType taskType)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "ExecuteCustomTask():ThreadID=" + tid.ToString();

            bool result = false;

            Task task = null;

            result = TaskIsAllowedToExecute(conn, taskID);

            if (result)
            {
                DataSourceType destinationType;

                switch (taskType)
                {
                    case TaskType.UploadSCADAAlarm:

                        // Throws ArgumentException when the task has no DestinationDataSourceID
                        // property, and that leaves ExecuteTask without running anything.
                        destinationType = TaskThread.GetDestinationDatasourceType(conn, taskID);

                        tracer.LogEvent(methodName, 1, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString() + ", datasourceType=" + destinationType.ToString(),
                            TraceLevelEnum.information);

						if (destinationType == DataSourceType.MSSQLServer)
						{
                            task = new MSSQLAlarmSummaryUpload(scriptControl);
                        }
                        else if (destinationType == DataSourceType.Oracle)
                        {
                            task = new OracleAlarmSummaryUpload(scriptControl);
                        }
                        break;
                    case TaskType.UploadSCADATagData:
                        tracer.LogEvent(methodName, 3, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString(), TraceLevelEnum.information); 
                        task = new TagDataUpload(scriptControl);
                        break;
                    case TaskType.DownloadSCADATagData:
                        tracer.LogEvent(methodName, 4, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString(), TraceLevelEnum.information); 
                        task = new TagDataDownload(scriptControl);
                        break;
                    case TaskType.UploadSCADATrends:
                        tracer.LogEvent(methodName, 5, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString(), TraceLevelEnum.information); 
                        task = new TrendDataUpload(scriptControl);
                        break;
                    case TaskType.UploadHistorianTagData:
                        tracer.LogEvent(methodName, 6, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString(), TraceLevelEnum.information); 
                        task = new HistorianTagUpload(scriptControl);
                        break;
                    case TaskType.ActiveXScript:
                        tracer.LogEvent(methodName, 7, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString(), TraceLevelEnum.information); 
                        task = new ActiveXTask(scriptControl);
                        break;
                    case TaskType.SendEmail:
                        tracer.LogEvent(methodName, 8, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString(), TraceLevelEnum.information); 
                        task = new SendEmailTask(scriptControl);
                        break;
                    case TaskType.ExecuteDTSPackage:
                        tracer.LogEvent(methodName, 9, "Processing task: ID=" + taskID.ToString()
                            + ", taskType=" + taskType.ToString(), TraceLevelEnum.information); 
                        task = new SQLDTSPackage(scriptControl);
                        break;
                } // end switch.

                if (task != null)
                {
                    // Handlers are attached for this run only and removed in finally, so an
                    // Execute that throws leaves no subscription on the task object.
                    task.TaskStarted += new TaskStartedEventHandler(TaskStarted);
                    task.TaskSucceeded += new TaskSucceededEventHandler(TaskSucceeded);
                    task.TaskErrored += new TaskErroredEventHandler(TaskErrored);

                    try
                    {
                        task.Execute(connectionString, taskID);
                    }
                    finally
                    {
                        task.TaskStarted -= new TaskStartedEventHandler(TaskStarted);
                        task.TaskSucceeded -= new TaskSucceededEventHandler(TaskSucceeded);
                        task.TaskErrored -= new TaskErroredEventHandler(TaskErrored);
                    }
                }
            }
            else
            {
                tracer.LogEvent(methodName, 9, "Task is not allowed to execute: TaskID=" + taskID.ToString()
                    + ", TaskType=" + taskType.ToString(), TraceLevelEnum.information); 
            }


        }
		
		#region Event Handlers
		/// <summary>
		/// Queues one message per start event and then records the execution start time. If a queue
		/// write throws, SetStart is skipped and the history row for this run shows no start time.
		/// </summary>
		private void TaskStarted(int taskID)
		{
			string queuePath = Path.Combine(Environment.MachineName, "private$\\HistorianEventService");
			// The queue path is built from the local machine name. The queue is opened without
			// denying receive access to others and uses the ActiveX formatter for its messages.
			MessageQueue eventSrvMessageQueue = new MessageQueue(queuePath, false);

			eventSrvMessageQueue.Formatter = new ActiveXMessageFormatter();

			try
			{
				//select event ids
				ArrayList eventIDs = taskEvents.GetEvents(EventState.Started);
				
				//write to message queue

				string serializedMsgQ;
				foreach (int id in eventIDs)
				{
					serializedMsgQ = connectionString + messageDelimiter + id.ToString();
					tmQueueHandler.writeToQueue(eventSrvMessageQueue, serializedMsgQ);
				}
				taskTracer.SetStart();
			}
			finally
			{
				eventSrvMessageQueue.Close();
				eventSrvMessageQueue.Dispose();
			}
		}

		private void TaskSucceeded(int taskID)
		{
		    // taskSuccess is set first, so ExecuteTask reports true even if a queue write below
		    // throws.
		    taskSuccess = true;

			string queuePath = Path.Combine(Environment.MachineName, "private$\\HistorianEventService");
			MessageQueue eventSrvMessageQueue = new MessageQueue(queuePath, false);

			eventSrvMessageQueue.Formatter = new ActiveXMessageFormatter();

			try
			{
				//select event ids
				ArrayList eventIDs = taskEvents.GetEvents( EventState.Succeeded);
				
				//put the event ids in the message queue
				string serializedMsgQ;
				foreach (int id in eventIDs)
				{
					serializedMsgQ = connectionString + messageDelimiter + id.ToString();
					tmQueueHandler.writeToQueue(eventSrvMessageQueue, serializedMsgQ);
				}

				// A history row for success is written only when the tracer level's numeric value
				// is at least that of information.
				if ((int)tracer.TraceLevel >= (int)TraceLevelEnum.information)
				{
					taskTracer.CreateTaskHistoryEntry(true);
				}
			}
            finally
			{
				eventSrvMessageQueue.Close();
				eventSrvMessageQueue.Dispose();
			}
		}

		/// <summary>
		/// Unlike the other handlers, this one logs each event ID it queues. The history row
		/// carries the exception text and is written when the tracer level's numeric value is at
		/// least that of error; a queue write that throws skips it.
		/// </summary>
		private void TaskErrored(int taskID, Exception ex)
		{
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "TaskErrored():ThreadID=" + tid.ToString();

            string queuePath = Path.Combine(Environment.MachineName, "private$\\HistorianEventService");
			MessageQueue eventSrvMessageQueue = new MessageQueue(queuePath, false);

			eventSrvMessageQueue.Formatter = new ActiveXMessageFormatter();

			try
			{
				//select event ids
				ArrayList eventIDs = taskEvents.GetEvents(EventState.Failed);
				//put the event ids in the message queue
				string serializedMsgQ;
				foreach (int id in eventIDs)
				{
					serializedMsgQ = connectionString + messageDelimiter + id.ToString();
					tmQueueHandler.writeToQueue(eventSrvMessageQueue, serializedMsgQ);
                    tracer.LogEvent(methodName, 1, "msg written to esQueue: event id "
                        + id.ToString(), TraceLevelEnum.information);
				}
				if ((int)tracer.TraceLevel >= (int)TraceLevelEnum.error)
				{
					taskTracer.CreateTaskHistoryEntry(false, ex.ToString());
				}
			}
			finally
			{
				eventSrvMessageQueue.Close();
				eventSrvMessageQueue.Dispose();
			}
		}
		#endregion
	}
}
