#region Using Directives
using System;
using System.Runtime.InteropServices;
using System.Messaging;
using Torleren.TorlerenSCADA.Reports.Tracing;

#endregion

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Base class for the queue processing threads.
	/// </summary>
    [Guid("B79BA8C3-480D-3ACB-8345-742B18C88A2C")]
	public abstract class ThreadBase
	{
		protected MessageQueue queue;
        protected Tracer tracer;
        /// <summary>
        /// Starts true; a worker clears it when it is created, before its thread runs.
        /// </summary>
        protected bool stopping = true;

        protected const string messageDelimiter = @"/";

        public ThreadBase(MessageQueue queue)
		{
			// Reading QueueName throws NullReferenceException when queue is null; that becomes
			// ArgumentNullException.
			try
			{
				string qName = queue.QueueName;
			}
			catch (NullReferenceException)
			{
				throw new ArgumentNullException("queue");
			}

			this.queue = queue;
            this.tracer = new Tracer(GetType());
            tracer.RegistrySection = Constants.TASK_MANAGER;
        }
        
        #region Abstract Methods
		public abstract void Execute();
		public abstract void Stop();
		#endregion
	}
}
