using System;
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;
using Torleren.Historian.Licensing;
using Torleren.TorlerenSCADA.Reports.Interop;
using Xunit;

// Tests change the working directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torleren.Historian.TaskManager.Tests
{
	/// <summary>
	/// A fresh working folder, as the README prepares one: historian.ini and historian.db made from
	/// the schema. It is the working directory until it is disposed.
	/// </summary>
	internal sealed class WorkingFolder : IDisposable
	{
		public const string ConnectionString = "Provider=SQLOLEDB;Data Source=historian.db";

		private readonly string previousDirectory = Directory.GetCurrentDirectory();

		public WorkingFolder(string settings = "")
		{
			Path = Directory.CreateTempSubdirectory("taskmanager-").FullName;
			File.WriteAllText(System.IO.Path.Combine(Path, "historian.ini"),
				"[Database]\nConnectionString=" + ConnectionString + "\n[Task Manager]\n" + settings);
			Directory.SetCurrentDirectory(Path);
			Execute("historian.db", File.ReadAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
		}

		public string Path { get; private set; }

		/// <summary>
		/// Runs SQL on a database file of the folder; parameters are given as name and value pairs.
		/// </summary>
		public void Execute(string database, string sql, params object[] parameters)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + System.IO.Path.Combine(Path, database)))
			using (SqliteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				for (int i = 0; i + 1 < parameters.Length; i += 2)
				{
					command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
				}
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The first cell of a query on a database file of the folder, or null.
		/// </summary>
		public object Scalar(string database, string sql)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + System.IO.Path.Combine(Path, database)))
			using (SqliteCommand command = connection.CreateCommand())
			{
				connection.Open();
				command.CommandText = sql;
				return command.ExecuteScalar();
			}
		}

		/// <summary>
		/// Adds a task with its properties, given as name and value pairs.
		/// </summary>
		public void AddTask(int id, TaskType type, params string[] properties)
		{
			Execute("historian.db", "INSERT INTO tb_Tasks (ID, Name, TypeID) VALUES (@id, @name, @type)",
				"@id", id, "@name", "Task " + id, "@type", (int)type);
			for (int i = 0; i + 1 < properties.Length; i += 2)
			{
				Execute("historian.db", "INSERT INTO tb_TaskProperties (TaskID, Name, Value) VALUES (@id, @name, @value)",
					"@id", id, "@name", properties[i], "@value", properties[i + 1]);
			}
		}

		/// <summary>
		/// Adds a JScript ActiveX task.
		/// </summary>
		public void AddScriptTask(int id, string script, params string[] properties)
		{
			string[] all = new string[properties.Length + 4];
			all[0] = "ActiveXScriptLanguage";
			all[1] = "JScript";
			all[2] = "ActiveXScript";
			all[3] = script;
			properties.CopyTo(all, 4);
			AddTask(id, TaskType.ActiveXScript, all);
		}

		/// <summary>
		/// Runs a task as a task thread does, with a queue handler under the refusing licence manager.
		/// </summary>
		public bool RunTask(int taskID)
		{
			return new TaskTrigger(new ScriptControlClass(), new TMQueueHandler(new LicensingManager())).ExecuteTask(taskID);
		}

		/// <summary>
		/// The history rows of a task: "success|error" each, in order.
		/// </summary>
		public string History(int taskID)
		{
			object history = Scalar("historian.db", "SELECT group_concat(Success || '|' || ifnull(ErrorDescription, ''), '\n') " +
				"FROM tb_TaskHistory WHERE TaskID = " + taskID);
			return history as string;
		}

		/// <summary>
		/// Waits until the condition holds, for up to 30 seconds.
		/// </summary>
		public static void WaitFor(Func<bool> condition)
		{
			DateTime deadline = DateTime.UtcNow.AddSeconds(30);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < deadline, "timed out");
				Thread.Sleep(100);
			}
		}

		public void Dispose()
		{
			Directory.SetCurrentDirectory(previousDirectory);
			SqliteConnection.ClearAllPools();
			Directory.Delete(Path, true);
		}
	}
}
