using System;
using System.Messaging;
using System.IO;
using System.Runtime.InteropServices;

using Torleren.Historian.Utilities;
using Torleren.TorlerenSCADA.Reports.Tracing;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Base class for handlers that process tasks placed on a message queue.
	/// </summary>
	[Guid("BB1E9FEF-F59E-3DC2-8D6B-3D270224CFC6")]
	public abstract class QueueHandler : IQueueHandler, IDisposable
	{		
		/// <summary>
		/// The message queue that tasks are read from
		/// </summary>
		protected MessageQueue queue = null;

		/// <summary>
		/// The array of objectsOnThread that are used for executing the threads
		/// </summary>
		protected ThreadBase[] objectsOnThread;

		/// <summary>
		/// the array of threads used to signal the objectOnThread that a message is waiting to be processed
		/// </summary>
		protected System.Threading.Thread[] threads; //for processing

		/// <summary>
		/// The Tracer to be used for emitting traces for this class.
		/// </summary>
		protected Tracer tracer = null;

		/// <summary>
		/// The constructor for the QueueHandler
		/// </summary>
		/// <param name="queueName">The name of the queue to create/attach</param>
		/// <param name="numberOfThreadsKey">The registry key which defines the number of threads for processing tasks</param>
		/// <param name="numberOfThreadsDefault">The default number of threads to use if the registry key is not found</param>
		public QueueHandler(string queueName, string numberOfThreadsKey, int numberOfThreadsDefault)
		{	
			string methodNameAndParamList = "ctor:QueueHandler";
			// The queue path is the local machine name and the queue name joined by a backslash.
			string fullQueueName = System.IO.Path.Combine(System.Environment.MachineName, queueName);
			int numberOfThreads = numberOfThreadsDefault;

			try 
			{
				tracer = new Tracer(this.GetType());
				tracer.RegistrySection = Constants.TASK_MANAGER;
				// Read the number of processing threads from the registry
				P2BRegistry settings = new P2BRegistry();
				
				object val = settings.GetP2BRegistryValue(Constants.TASK_MANAGER,numberOfThreadsKey);
				try 
				{
					// The unboxing cast succeeds only for a boxed int. A missing or differently
					// typed value throws, and the default is kept. Zero or negative counts also
					// fall back to the default.
					numberOfThreads = (int) val;
					if (numberOfThreads <= 0)
					{
						numberOfThreads = numberOfThreadsDefault;
					}
				}
				catch 
				{
					tracer.LogEvent(methodNameAndParamList, (decimal) TraceSampleEnum.DiagL1, 
						"Number of threads is set to default", TraceLevelEnum.Information);					
				}

				// Create the threads and object on threads arrays
				objectsOnThread	= new ThreadBase [numberOfThreads];				
				// Both arrays are sized to the thread count, one slot per worker.
				threads			=  new System.Threading.Thread [numberOfThreads];
				
				// Create the message queue
				if (!MessageQueue.Exists(fullQueueName))
				{
					// The queue is created transactional, so sends to it must use a transaction,
					// as writeToQueue does.
					queue = MessageQueue.Create(fullQueueName, true);	
					tracer.LogEvent(methodNameAndParamList, (decimal) TraceSampleEnum.DiagL2, 
						"New MSMQ '" + fullQueueName + "' successfully created", TraceLevelEnum.Information);					
					
				}
				else
				{
					queue = new MessageQueue(fullQueueName);
				}

				// The ActiveX formatter keeps message bodies readable by COM clients that share
				// the queue.
				queue.Formatter = new ActiveXMessageFormatter();

				// Purge drops every message left from before startup, so tasks queued earlier are
				// never run.
				queue.Purge();

				tracer.LogEvent(methodNameAndParamList, (decimal) TraceSampleEnum.DiagL3, 
					"Attached to MSMQ '" + fullQueueName + "' successfully with " + numberOfThreads + " processing threads", TraceLevelEnum.Information);							
			} 
			catch(Exception ex)
			{
				if (tracer!=null)
				{
					tracer.LogEvent(methodNameAndParamList, (decimal) TraceSampleEnum.FATAL, 
						"Task processing failed to initialise. " + ex.ToString(), TraceLevelEnum.Error);
					
				}
				// The exception is rethrown, so a handler that fails to initialise is never
				// constructed.
				throw ex;
			}
		}

		/// <summary>
		/// Tests the message queue
		/// </summary>
		/// <returns>True if we can read from it, false if not.</returns>
		public bool ValidateMessageQueue()
		{
			bool canIRead = false;
			try 
			{
				// Locking on the queue serialises this check with any other code that locks the
				// same object.
				lock (queue)
				{
					canIRead = queue.CanRead;	
				}
			}
			catch {}
			return canIRead;
		}


		/// <summary>
		/// Starts the threads that process the tasks on the queue.
		/// </summary>
		public abstract void Start();
		
		/// <summary>
		/// Stops the queue from processing all tasks on it
		/// </summary>
		public abstract void Stop();

		/// <summary>
		/// Writes a message to a specified MSMQ queue
		/// </summary>
		/// <param name="queue">The queue to write to</param>
		/// <param name="message">The message text itself</param>
		public void writeToQueue(MessageQueue queue, string message)
		{
			int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string methodNameAndParamList = "writeToQueue():ThreadID=" + threadId.ToString();

			// Single wraps each send in its own internal transaction, which a transactional queue
			// requires.
			queue.Send(message, MessageQueueTransactionType.Single);//create a message transaction and send it
			tracer.LogEvent(methodNameAndParamList, (decimal) TraceSampleEnum.DiagL1, 
				"Sent " + message + " to queue: " + queue.QueueName, TraceLevelEnum.Information);			
		}

		

		/// <summary>
		/// Dispose the message queue
		/// </summary>
		public void Dispose()
		{
			if (queue != null)
			{
				queue.Dispose();
			}
		}

		/// <summary>
		/// Identifies whether the QueueHandler is stopping
		/// </summary>
		protected bool stopping = true;
	}
}
