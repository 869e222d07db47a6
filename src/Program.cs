using System;
using System.Runtime.InteropServices;
using System.Threading;

using Torleren.Historian.Licensing;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// The start of the task manager service: runs the task queue and the event queue handlers
	/// until the process is interrupted (Ctrl+C or SIGTERM), then stops both.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			ManualResetEvent stopRequested = new ManualResetEvent(false);
			Action<PosixSignalContext> requestStop = delegate(PosixSignalContext context)
			{
				context.Cancel = true;
				stopRequested.Set();
			};

			using (PosixSignalRegistration interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, requestStop))
			using (PosixSignalRegistration terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, requestStop))
			{
				LicensingManager licensingManager = new LicensingManager();
				TMQueueHandler tmQueueHandler = new TMQueueHandler(licensingManager);
				ESQueueHandler esQueueHandler = new ESQueueHandler();

				tmQueueHandler.Start();
				esQueueHandler.Start();

				stopRequested.WaitOne();

				tmQueueHandler.Stop();
				esQueueHandler.Stop();
			}
		}
	}
}
