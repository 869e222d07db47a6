using System;
using System.Runtime.InteropServices;
using Torleren.TorlerenSCADA.Reports.Interop;
using Torleren.TorlerenSCADA.Reports.Interop.DTS;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Implementation class for the 'DTS' task controller
	/// </summary>
	[Guid("6C36FE83-56B8-3478-9510-F00F62DFF375")] 
	public class SQLDTSPackage : Task
	{
        private Package2 package;

        private int taskID;

		/// <summary>
		/// Constructor to create an instance
		/// </summary>
		/// <param name="scriptControl">Script control used to evaluate expressions</param>
		public SQLDTSPackage(ScriptControl scriptControl) : base(scriptControl)
        {
			// Package2Class is a COM object; creating it fails when the DTS runtime is not
			// registered, and the message names the likely cause.
			try 
			{
                package = new Package2Class();
			}
			catch (Exception e) 
			{
				throw new ApplicationException("An error occurred while initialising the Execute DTS Task. SQL Server Backwards Compatibility Components may not be installed. This is required to execute DTS packages.", e);
			}
		}


		/// <summary>
		/// Runs the DTS package for the task with the specified id.
		/// An OnSuccess or an OnError event is raised at the completion of 
		/// the action of the task
		/// </summary>
		/// <param name="connString">The connection string of the master to get the task properties</param>
		/// <param name="taskID">The ID of the task that is being executed</param>
		public override void Execute(string connString, int taskID)
		{
			try
			{
				if (connString == null)
				{
					OnError(taskID, new ArgumentNullException("connString"));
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

				this.connectionString = connString;
				this.taskID = taskID;

				OnStart(taskID);

				SQLDTSPackageTaskInfo task = new SQLDTSPackageTaskInfo(connString, taskID);

				package.OnQueryCancel += new OnQueryCancelEventHandler(package_OnQueryCancel);

				// A storage file is used when one is given; otherwise the package is loaded from
				// the server with its credentials.
				if (task.DtsPackageFilename != null && task.DtsPackageFilename.Length > 0)
				{
					package.LoadFromStorageFile(task.DtsPackageFilename, task.DtsPackagePassword,
						task.DtsPackageID, task.DtsPackageVersionID, task.DtsPackageName);
				}
				else
				{
					package.LoadFromSQLServer(task.DtsPackageServer, task.DtsPackageServerUsername, task.DtsPackageServerPassword,
						task.DtsPackagePassword, task.DtsPackageID, task.DtsPackageVersionID, task.DtsPackageName);
				}

				package.Execute();

				// packageISOK reports the first failed step through OnError itself.
				if (packageISOK(package))
				{
					OnSuccess(taskID);
				}
			}
			catch (Exception ex)
			{
				OnError(taskID, ex);
			}
		}

		private void package_OnQueryCancel(string EventSource, ref bool pbCancel)
		{
			// Cancellation requests are always declined, so a running package is never cancelled
			// through this handler.
			pbCancel = false;

		}

		/// <summary>
		/// Check if the package did not contain any errors
		/// </summary>
		/// <param name="pkg">DTS Package object</param>
		private bool packageISOK (Package2 pkg)
		{
			bool allOk = true;

            foreach (Step stepItem in pkg.Steps)
            {
                // Only the first failed step is reported; the break stops further steps being
                // checked.
                if (stepItem.ExecutionResult == DTSStepExecResult.DTSStepExecResult_Failure)
                {
                    int lErrorCode = 0;
                    string strSource = null;
                    string strDescription = null;
                    string strHelpFile = null;
                    int lHelpContext = 0;
                    string strIDofInterfaceWithError = null;

                    stepItem.GetExecutionErrorInfo(ref lErrorCode,
                        ref strSource,
                        ref strDescription,
                        ref strHelpFile,
                        ref lHelpContext,
                        ref strIDofInterfaceWithError);

                    allOk = false;

                    // taskID here is the field that Execute sets.
                    this.OnError(taskID,
                        new Exception("Package Errored, Name=" +
                        pkg.Name +
                        "\nDescription=" +
                        strDescription +
                        "\nErrorSource=" +
                        strSource +
                        "\nErrorCode=" +
                        lErrorCode));

                    break;
                }
            }

			return allOk;
		}
	}
}
