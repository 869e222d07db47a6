using System;
using System.Runtime.InteropServices;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Constants shared by the task manager.
	/// </summary>
	[Guid("9A16AE22-0BA1-33D8-8E1B-FC770D692824")]
	public class Constants
	{
		public Constants()
		{
		}

		/// <summary>
		/// This is the registry section used by the tracers and by the queue handler's thread-count
		/// lookup.
		/// </summary>
		public const string TASK_MANAGER			= @"Task Manager";
	}
}
