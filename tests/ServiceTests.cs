/*
 * Starts TMQueueHandler and ESQueueHandler as the service does and drives them through the local
 * private MSMQ queues HistorianTaskManager and HistorianEventService. Each message body is a
 * connection string, a '/', and a task or event ID. Each test sets thread counts through the
 * WorkingFolder's settings text, sends messages, and then waits on task history, on the captured
 * standard error, on the task queue itself, or on the notification inbox file. The handlers are
 * stopped in finally blocks so that a failed wait does not leave them running into the next test.
 */
using System;
using System.IO;
using System.Messaging;
using Torleren.Historian.Licensing;
using Xunit;

namespace Torleren.Historian.TaskManager.Tests
{
	/// <summary>
	/// The jobs of the two queue handlers, started as Program starts them.
	/// </summary>
	public class ServiceTests
	{
		/// <summary>
		/// Path.Combine joins the machine name and the private queue name with a backslash, giving
		/// the MSMQ path form machine\private$\name.
		/// </summary>
		private static readonly string taskQueue = Path.Combine(Environment.MachineName, @"private$\HistorianTaskManager");
		private static readonly string eventQueue = Path.Combine(Environment.MachineName, @"private$\HistorianEventService");

		/// <summary>
		/// MessageQueueTransactionType.Single sends each message in its own transaction, which a
		/// transactional queue needs in order to accept it.
		/// </summary>
		private static void send(string queuePath, string body)
		{
			new MessageQueue(queuePath).Send(body, MessageQueueTransactionType.Single);
		}

		[Fact]
		public void TaskRequestRunsTheTaskAndItsSuccessEventRunsTheTriggeredTask()
		{
			using (WorkingFolder folder = new WorkingFolder("NumberOfTaskThreads=2\nNumberOfEventThreads=2\n"))
			{
				folder.AddScriptTask(1, "function Main() { return 0; }");
				folder.AddScriptTask(2, "function Main() { return 0; }");
				// Task 1 raises event 10 on state 4 (success, as TaskEvents splits states), and
				// event 10 triggers task 2, so a single message to the task queue should end in
				// two runs.
				folder.Execute("historian.db", "INSERT INTO tb_Events (ID, Name) VALUES (10, 'Done');" +
					"INSERT INTO tb_TaskEvents VALUES (1, 10, 4); INSERT INTO tb_TaskTriggers VALUES (2, 10);");

				TMQueueHandler tmQueueHandler = new TMQueueHandler(new LicensingManager());
				ESQueueHandler esQueueHandler = new ESQueueHandler();
				tmQueueHandler.Start();
				esQueueHandler.Start();
				try
				{
					send(taskQueue, WorkingFolder.ConnectionString + "/1");
					// Task 2 gains history only after task 1 succeeds, its event passes through
					// the event handler, and task 2's own message comes back through the task
					// queue.
					WorkingFolder.WaitFor(() => folder.History(2) != null);
				}
				finally
				{
					tmQueueHandler.Stop();
					esQueueHandler.Stop();
				}

				// "1|" opens the history of a successful run.
				Assert.Equal("1|", folder.History(1));
				Assert.Equal("1|", folder.History(2));
			}
		}

		[Fact]
		public void MessagesThatDoNotParseAreLoggedAndTheWorkerGoesOn()
		{
			using (WorkingFolder folder = new WorkingFolder("NumberOfTaskThreads=1\n"))
			{
				folder.AddScriptTask(1, "function Main() { return 0; }");
				TextWriter standardError = Console.Error;
				StringWriter log = new StringWriter();
				// The handlers' worker threads write their errors to Console.Error, so it is
				// swapped for a synchronized writer and put back in the finally block.
				Console.SetError(TextWriter.Synchronized(log));
				TMQueueHandler tmQueueHandler = new TMQueueHandler(new LicensingManager());
				tmQueueHandler.Start();
				try
				{
					// The first body has no '/' and is expected to log an
					// IndexOutOfRangeException, the second has a non-numeric ID and should log a
					// FormatException, and the third, valid one shows that the single worker
					// carries on.
					send(taskQueue, "no delimiter");
					send(taskQueue, WorkingFolder.ConnectionString + "/one");
					send(taskQueue, WorkingFolder.ConnectionString + "/1");
					WorkingFolder.WaitFor(() => folder.History(1) != null);
				}
				finally
				{
					tmQueueHandler.Stop();
					Console.SetError(standardError);
				}

				Assert.Contains("IndexOutOfRangeException", log.ToString());
				Assert.Contains("FormatException", log.ToString());
				Assert.Equal("1|", folder.History(1));
			}
		}

		[Fact]
		public void EventQueuesEveryEnabledTaskItTriggers()
		{
			using (WorkingFolder folder = new WorkingFolder("NumberOfEventThreads=1\n"))
			{
				folder.AddScriptTask(1, "function Main() { return 0; }");
				folder.AddScriptTask(2, "function Main() { return 0; }");
				folder.AddScriptTask(3, "function Main() { return 0; }");
				// Event 10 triggers tasks 1 and 2, but task 2 is disabled and task 3 has no
				// trigger, so only task 1 should be queued.
				folder.Execute("historian.db", "UPDATE tb_Tasks SET Enabled = 0 WHERE ID = 2;" +
					"INSERT INTO tb_Events (ID, Name) VALUES (10, 'Shift end');" +
					"INSERT INTO tb_TaskTriggers VALUES (1, 10); INSERT INTO tb_TaskTriggers VALUES (2, 10);");
				// No TMQueueHandler is started here, so the messages that the event handler queues
				// stay on the task queue for this test to receive.
				MessageQueue tasks = MessageQueue.Create(taskQueue, true);

				ESQueueHandler esQueueHandler = new ESQueueHandler();
				esQueueHandler.Start();
				try
				{
					send(eventQueue, WorkingFolder.ConnectionString + "/10");
					Assert.Equal(WorkingFolder.ConnectionString + "/1", tasks.Receive(TimeSpan.FromSeconds(30), MessageQueueTransactionType.Single).Body);
					// A second Receive that times out after 3 seconds with IOTimeout shows that
					// nothing else was queued.
					MessageQueueException none = Assert.Throws<MessageQueueException>(
						() => tasks.Receive(TimeSpan.FromSeconds(3), MessageQueueTransactionType.Single));
					Assert.Equal(MessageQueueErrorCode.IOTimeout, none.MessageQueueErrorCode);
				}
				finally
				{
					esQueueHandler.Stop();
				}
			}
		}

		[Fact]
		public void LicenceGateRefusesOracleAndOpcDATasksAndReportsEachErrorOnce()
		{
			using (WorkingFolder folder = new WorkingFolder("NumberOfTaskThreads=1\n"))
			{
				// By DataSourceType, 2 is Oracle and 3 is OpcDA, so task 1 reads from an Oracle
				// source, task 2 writes to an OPC DA destination, and task 3 writes to an
				// MSSQLServer one.
				folder.Execute("historian.db", "INSERT INTO tb_DataSources (ID, Name, TypeID, ConnectionString) VALUES " +
					"(1, 'Warehouse', 2, 'Provider=OraOLEDB.Oracle;Data Source=warehouse.db'), (2, 'Opc', 3, 'Data Source=opc.db'), " +
					"(3, 'Reports', 1, 'Data Source=reports.db')");
				folder.AddScriptTask(1, "function Main() { return 0; }", "SourceDataSourceID", "1");
				folder.AddScriptTask(2, "function Main() { return 0; }", "DestinationDataSourceID", "2");
				folder.AddScriptTask(3, "function Main() { return 0; }", "DestinationDataSourceID", "3");

				TMQueueHandler tmQueueHandler = new TMQueueHandler(new LicensingManager());
				tmQueueHandler.Start();
				try
				{
					// Tasks 1 and 2 are sent twice to check that each licence error is reported
					// only once; task 3 is sent last and waited on, with one task thread
					// configured.
					foreach (int taskID in new int[] { 1, 2, 1, 2, 3 })
					{
						send(taskQueue, WorkingFolder.ConnectionString + "/" + taskID);
					}
					WorkingFolder.WaitFor(() => folder.History(3) != null);
				}
				finally
				{
					tmQueueHandler.Stop();
				}

				Assert.Null(folder.History(1));
				Assert.Null(folder.History(2));
				Assert.Equal("1|", folder.History(3));
				// The inbox file should hold exactly two lines, one for each refused kind of
				// connectivity.
				string[] inbox = File.ReadAllLines(NamedPipeClient.InboxFileName);
				Assert.Equal(2, inbox.Length);
				Assert.Single(inbox, line => line.Contains("Historian Oracle Connectivity Disabled"));
				Assert.Single(inbox, line => line.Contains("OPC DA Connectivity Disabled"));
			}
		}
	}
}
