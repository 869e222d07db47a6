/*
 * Turns event messages into task messages on a worker thread. Execute pulls one message at a time
 * from the queue it shares with other workers and reads a connection string and an event ID from
 * the body. It then finds the enabled tasks triggered by that event and writes one message per
 * task to this worker's own handle on the local HistorianTaskManager private queue, through the
 * owning handler's writeToQueue. The loop runs until Stop sets the stopping flag.
 * ESQueueHandler.Stop calls Dispose after joining the thread, which releases the task queue
 * handle.
 */
#region Using Directives

using System;
using System.Runtime.InteropServices;
using System.Messaging;
using System.Collections;
using System.Data.SqlClient;
using System.IO;

using Torleren.Historian.Utilities;
using Torleren.TorlerenSCADA.Reports.Tracing;
using System.Data;

#endregion

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Executes the event evaluation
	/// </summary>
    [Guid("67B45AE8-DF56-33E0-81DE-9A73F3C5CDBB")]
	public class EventThread : ThreadBase, IDisposable
	{
		#region Private Members

		private MessageQueue tmQueue;
		private ESQueueHandler esQueueHandler;

		#endregion

		#region Constructors
		
		public EventThread (ESQueueHandler esQueueHandler, MessageQueue queue) : base(queue)
		{	
			// Combining the machine name with the private queue name addresses this machine's
			// HistorianTaskManager queue, and false leaves receive access on it shared.
			tmQueue = new MessageQueue(Path.Combine(Environment.MachineName, @"private$\HistorianTaskManager"), false);
			// Task messages are serialised with the ActiveX formatter, so whatever reads that
			// queue must use a compatible formatter.
			tmQueue.Formatter = new ActiveXMessageFormatter();

            this.esQueueHandler = esQueueHandler;
            // Cleared here, before the thread runs, so a Stop that comes before Execute holds.
            stopping = false;
		}
		#endregion

		#region Public Methods
		/// <summary>
		/// Sets up subscription here
		/// </summary>
		public override void Execute()
		{
			int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string methodName = "Execute():ThreadID=" + threadID.ToString();
			tracer.LogEvent(methodName, 1, "Execute called", TraceLevelEnum.Detailed);

			while (!stopping)
			{
				Message msg = null;
				try
				{
					lock (queue)
					{
                        // Single makes the receive its own transaction, so the message has left
                        // the queue once this returns, even if processing below fails. The 2 s
                        // timeout makes an idle worker recheck stopping every couple of seconds.
                        msg = queue.Receive(new TimeSpan(0, 0, 2), MessageQueueTransactionType.Single);
					}
					
					if(msg != null)
					{
						tracer.LogEvent(methodName, 2, "Processing a msg", TraceLevelEnum.Detailed);
						// A body that is not a string throws InvalidCastException, which the
						// general catch logs.
						string headerInfo = (string)msg.Body;
						
                        tracer.LogEvent(methodName, 3, "Message body received", TraceLevelEnum.Detailed);
						
						// Splits on every '/', so the connection string must contain none.
						// "Server=A;Database=H/42" gives ["Server=A;Database=H", "42"] and event
						// 42.
						string[] parts = headerInfo.Split(messageDelimiter.ToCharArray());
						string connectionString = parts[0];

						// A non-numeric ID throws FormatException, which is logged, and the
						// message is not retried.
						int eventID = int.Parse(parts[1]);

                        tracer.LogEvent(methodName, 4, "Processing event id = " + eventID.ToString(), TraceLevelEnum.Info);
                        executeEvent(connectionString, eventID);
					}
					else
					{
                        tracer.LogEvent(methodName, 5, "msg received from the event queue is null. Thread sleeps for 500 milliseconds", TraceLevelEnum.Info);
                        System.Threading.Thread.Sleep(500);
					}
				}
				catch(MessageQueueException msgEx)
				{
					switch(msgEx.MessageQueueErrorCode)
					{
						// A receive timeout is the normal idle case and is not logged.
						case MessageQueueErrorCode.IOTimeout:
							break;

						case MessageQueueErrorCode.AccessDenied:
                            tracer.LogEvent(methodName, 6, "An Access Denied error was encountered while attempting to read from the Message Queue." + Environment.NewLine + Environment.NewLine
                                + "Check that the Historian Message Queue has the correct permissions." + Environment.NewLine + Environment.NewLine + msgEx.ToString(), TraceLevelEnum.Normal);
							break;

						default:
                            tracer.LogEvent(methodName, 7, msgEx.ToString() + Environment.NewLine + "Message Queue Error Code: " + msgEx.MessageQueueErrorCode, TraceLevelEnum.Normal);
							break;
					}
				}

                //We dont want to trace this since this indicates that Stop has been called on this class
                //This class cannot respond to this event because it is handling a Message
                //It eventually stops anyway.
                catch (System.Threading.ThreadAbortException)
                {
                }
                
                catch (Exception ex)
				{
                    // Any other failure is logged, and the loop goes on to the next message.
                    tracer.LogEvent(methodName, 8, ex.ToString(), TraceLevelEnum.Normal);
				}

				finally
				{
					if (msg != null)
						msg.Dispose();
				}
			}
		}

		/// <summary>
		/// Only sets the flag. A worker waiting on a receive or busy with an event notices it after
		/// that finishes, which is why ESQueueHandler.Stop aborts workers that exceed its wait.
		/// </summary>
		public override void Stop()
		{
			stopping = true;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// executeEvent
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="eventID"></param>
		private void executeEvent(string connectionString, int eventID)
		{
			#region Begin Evaluation

			int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string methodName = "ExecuteEvent():ThreadID=" + threadID.ToString(); 
			ArrayList taskIDs = new ArrayList();
			
			tracer.LogEvent(methodName, 1, "Evaluating event id = " + eventID.ToString(), TraceLevelEnum.Info);
			#endregion

			try
			{
                using (DataTable table = new DataTable())
                {
                    // RemoveProvider is applied only for this query. The unchanged connection
                    // string from the message is what raiseEvent forwards.
                    using (SqlConnection connection = new SqlConnection(ConnectionString.RemoveProvider(connectionString)))
                    {
                        connection.Open();

                        // eventID is an int, so the concatenation adds only digits. The inner join
                        // gives one row per trigger row for this event on an enabled task, so a
                        // task with two such triggers is queued twice.
                        using (SqlDataAdapter sda = new SqlDataAdapter("SELECT tb_TaskTriggers.TaskID FROM " +
                            "tb_TaskTriggers INNER JOIN tb_Tasks ON tb_TaskTriggers.TaskID = tb_Tasks.ID WHERE " +
                            "(tb_Tasks.Enabled = 1) AND (tb_TaskTriggers.EventID = " + eventID.ToString() + ")", connection))
                        {
                            sda.Fill(table);
                        }
                    }

                    foreach (DataRow row in table.Rows)
                    {
                        tracer.LogEvent(methodName, 2, "Queuing up task id = " + row[0].ToString(), TraceLevelEnum.Detailed);
                        // The TaskID goes through a string and back to int, so raiseEvent's
                        // foreach can unbox each entry as int.
                        taskIDs.Add(int.Parse(row[0].ToString()));
                    }

                    table.Clear();
                }

                // If no enabled task is triggered by the event, nothing is written.
                if (taskIDs.Count > 0)
                {
                    tracer.LogEvent(methodName, 3, "taskIDs.Count=" + taskIDs.Count.ToString(), TraceLevelEnum.Info);
                    raiseEvent(connectionString, taskIDs);

                    taskIDs.Clear();
                }
			}

            catch (Exception ex)
			{
                // Failures are only logged, because the event message has already been taken off
                // the queue.
                tracer.LogEvent(methodName, 4, ex.ToString(), TraceLevelEnum.Normal);
			}
		}

		/// <summary>
		/// raiseEvent
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="taskIDs"></param>
		private void raiseEvent(string connectionString, ArrayList taskIDs)
		{
			int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId; 
			string methodName = "raiseEvent():ThreadID=" + threadID.ToString();

			try
			{
				string message;
				foreach (int id in taskIDs)
				{
					// Each task gets a message in the same format as the event message, e.g.
					// "Server=A;Database=H/17" for task 17.
					message = connectionString + messageDelimiter + id.ToString();
                    // The try wraps the whole loop, so one failed write skips the remaining task
                    // IDs.
                    esQueueHandler.writeToQueue(tmQueue, message);
				}
			}
			catch(Exception e)
			{
                tracer.LogEvent(methodName, 1, e.ToString(), TraceLevelEnum.Normal);
			}
		}

		#region Dispose() Implementation

		public void Dispose()
		{
			tmQueue.Dispose();
		}

		#endregion

		#endregion
	}
}
