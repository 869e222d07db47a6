using System;
using System.Data.SqlClient;
using System.Collections;
using System.Threading;
using System.Runtime.InteropServices;

namespace Torleren.Historian.TaskManager
{
	using Torleren.TorlerenSCADA.Reports.Interop;
	using Torleren.TorlerenSCADA.Reports.Tracing;

	/// <summary>
	/// Class containing the implmentation for the code that calls an ActiveX script
	/// associated with a task
	/// </summary>
	[Guid("3716C41B-FED5-3BD9-BD56-E6F4D22A0D83")]
	public class ActiveXTask : Task
	{
		private const string executeMainFunction = "Main";
		private int taskID = 0;


		/// <summary>
		/// Constructs an ActiveXTask
		/// </summary>
		public ActiveXTask(ScriptControl scriptControl) : base(scriptControl)
		{
		}

		/// <summary>
		/// Runs the ActiveX Script for the task with the specified id.
		/// An OnSuccess or an OnError event is raised at the completion of 
		/// the action of the task
		/// </summary>
		/// <param name="connString">The connection string of the master to get the task properties</param>
		/// <param name="taskID">The ID of the task that is being executed</param>
		public override void Execute(string connString, int taskID)
		{
			int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string methodNameAndParamList = "Execute():ThreadID=" + threadId.ToString();
			try
			{
				if (connString == null)
				{
					this.OnError(taskID, new ArgumentNullException("connString"));
					return;
				}
				if (connString == String.Empty)
				{
					OnError(taskID, new ArgumentException("connString can not be empty","connString"));
					return;
				}
				if (taskID <= 0)
				{
					OnError(taskID, new ArgumentException("taskID should be greater than zero","taskID"));
					return;
				}

				OnStart(taskID);

				object returnValue;
				Int32 scriptReturn = 0;

				ActiveXTaskInfo task = new ActiveXTaskInfo(connString, taskID);
				this.taskID = taskID;

				string replacedCode = "";
				Hashtable variables = task.P2BVariables;

				// Create an array so that we can modify the variables hashtable (preventing the
				// issue of modifying the collection whilst looping round through it using the enumerator)
				ArrayList keys = new ArrayList();
				// Keys are copied first because assigning into the hashtable while enumerating its
				// Keys collection would invalidate the enumerator and throw.
				foreach(Object key in variables.Keys)
				{
					keys.Add(key);
				}

				foreach(Object variableKey in keys)
				{
					// Each stored value is treated as an expression and replaced by its evaluated
					// result. A null result becomes an empty string, so the substitution never
					// inserts the text "null".
					object variableValue = EvaluateExpression((string) variables[variableKey], connString);
					string variableValString = ((variableValue != null) ? variableValue.ToString() : ""); 
					variables[variableKey] = variableValString;
				}

				// Substitution runs only after every variable has been evaluated, so the script
				// text receives the final values.
				replacedCode = ReplaceP2BVariables(task.ActiveXScript, variables);

				// Set the language that the script is written in
				try
				{
					// The language must be set before Reset and AddCode, because the code is
					// parsed in that language. Any failure in these three calls is reported as a
					// syntax error that carries the engine's message and source.
					scriptControl.Language = task.ActiveXLanguage;
					scriptControl.Reset();
					scriptControl.AddCode(replacedCode);					
				}
				catch (Exception ex)
				{
					throw new ApplicationException("ActiveX Script syntax error: " + ex.Message + " (" + ex.Source + ")");
				}

				object[] parameters = new object[]{};
				// The entry point is always "Main", called with no arguments. Its return value is
				// the task's status.
				returnValue = scriptControl.Run(executeMainFunction, ref parameters);
				// A non-numeric return value makes Convert.ToInt32 throw, and the outer catch
				// reports it as an error. 0 means success; any other value, for example 3, fails
				// the task with that number in the message.
				scriptReturn = Convert.ToInt32(returnValue);
				if (scriptReturn == 0)
				{
					OnSuccess(taskID);
				}
				else
				{
					throw new ApplicationException("The " + task.ActiveXLanguage + " failed with return value: " + scriptReturn);
				}
			}
			catch (Exception ex)
			{
				base.OnError(taskID, ex);
			}
		}
	}
}
