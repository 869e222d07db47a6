// Stand-in for the DTS runtime (Torleren.TorlerenSCADA.Reports.Interop.DTS). A package is text, one
// step a line, "name<TAB>command"; every step is an Execute Process step, run in order with
// /bin/sh -c: exit code 0 is success, anything else a failure whose error information carries the
// exit code and the standard error. Packages load from a storage file, or from the sysdtspackages
// table (name, id, versionid, packagedata) of the stand-in msdb database that the server names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;

namespace Torleren.TorlerenSCADA.Reports.Interop.DTS
{
	/// <summary>
	/// The outcome of a step.
	/// </summary>
	public enum DTSStepExecResult
	{
		DTSStepExecResult_Success = 0,
		DTSStepExecResult_Failure = 1
	}

	/// <summary>
	/// Asks, before each step, whether the package should stop.
	/// </summary>
	public delegate void OnQueryCancelEventHandler(string EventSource, ref bool pbCancel);

	/// <summary>
	/// A DTS package.
	/// </summary>
	public interface Package2
	{
		string Name { get; }

		Steps Steps { get; }

		event OnQueryCancelEventHandler OnQueryCancel;

		void LoadFromStorageFile(string fileName, string packagePassword, string packageID, string versionID, string name);

		void LoadFromSQLServer(string serverName, string serverUserName, string serverPassword, string packagePassword,
			string packageID, string versionID, string name);

		void Execute();
	}

	/// <summary>
	/// A DTS package whose steps run as processes.
	/// </summary>
	public class Package2Class : Package2
	{
		private string name = "";
		private Steps steps = new Steps();

		public event OnQueryCancelEventHandler OnQueryCancel;

		public string Name
		{
			get { return name; }
		}

		public Steps Steps
		{
			get { return steps; }
		}

		/// <summary>
		/// Loads the package text from a file.
		/// </summary>
		public void LoadFromStorageFile(string fileName, string packagePassword, string packageID, string versionID, string name)
		{
			load(String.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(fileName) : name, File.ReadAllText(fileName));
		}

		/// <summary>
		/// Loads the package text from the server's msdb package table.
		/// </summary>
		public void LoadFromSQLServer(string serverName, string serverUserName, string serverPassword, string packagePassword,
			string packageID, string versionID, string name)
		{
			using (SqlConnection connection = new SqlConnection("Data Source=" + serverName))
			using (SqlCommand command = new SqlCommand("SELECT packagedata FROM sysdtspackages WHERE name = @name AND id = @id AND versionid = @versionid", connection))
			{
				command.Parameters.AddWithValue("@name", name);
				command.Parameters.AddWithValue("@id", packageID);
				command.Parameters.AddWithValue("@versionid", versionID);
				connection.Open();
				object packageData = command.ExecuteScalar();
				if (packageData == null)
				{
					throw new ApplicationException("Package '" + name + "' was not found on server '" + serverName + "'.");
				}
				load(name, (string)packageData);
			}
		}

		/// <summary>
		/// Runs the steps in order, asking before each whether to stop.
		/// </summary>
		public void Execute()
		{
			foreach (Step step in steps)
			{
				bool cancel = false;
				if (OnQueryCancel != null)
				{
					OnQueryCancel(step.Name, ref cancel);
				}
				if (cancel)
				{
					return;
				}
				step.Run();
			}
		}

		private void load(string packageName, string packageText)
		{
			Steps loaded = new Steps();
			foreach (string line in packageText.Split('\n'))
			{
				if (line.Trim().Length == 0)
				{
					continue;
				}
				int tab = line.IndexOf('\t');
				if (tab <= 0)
				{
					throw new FormatException("A package step is 'name<TAB>command': " + line);
				}
				loaded.Add(new Step(line.Substring(0, tab), line.Substring(tab + 1).TrimEnd('\r')));
			}
			name = packageName;
			steps = loaded;
		}
	}

	/// <summary>
	/// The steps of a package, in order.
	/// </summary>
	public class Steps : IEnumerable
	{
		private readonly List<Step> items = new List<Step>();

		internal void Add(Step step)
		{
			items.Add(step);
		}

		public IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}
	}

	/// <summary>
	/// An Execute Process step.
	/// </summary>
	public class Step
	{
		private readonly string name;
		private readonly string command;
		private DTSStepExecResult executionResult = DTSStepExecResult.DTSStepExecResult_Success;
		private int exitCode;
		private string standardError = "";

		internal Step(string name, string command)
		{
			this.name = name;
			this.command = command;
		}

		public string Name
		{
			get { return name; }
		}

		public DTSStepExecResult ExecutionResult
		{
			get { return executionResult; }
		}

		/// <summary>
		/// Why the step failed: its exit code, its name, its standard error.
		/// </summary>
		public void GetExecutionErrorInfo(ref int errorCode, ref string source, ref string description, ref string helpFile,
			ref int helpContext, ref string idOfInterfaceWithError)
		{
			errorCode = exitCode;
			source = name;
			description = standardError.Length > 0 ? standardError : "The step '" + name + "' exited with code " + exitCode + ".";
			helpFile = "";
			helpContext = 0;
			idOfInterfaceWithError = "";
		}

		internal void Run()
		{
			ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh");
			startInfo.ArgumentList.Add("-c");
			startInfo.ArgumentList.Add(command);
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardError = true;
			using (Process process = Process.Start(startInfo))
			{
				standardError = process.StandardError.ReadToEnd().Trim();
				process.WaitForExit();
				exitCode = process.ExitCode;
			}
			executionResult = exitCode == 0 ? DTSStepExecResult.DTSStepExecResult_Success : DTSStepExecResult.DTSStepExecResult_Failure;
		}
	}
}
