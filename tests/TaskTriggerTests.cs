/*
 * Runs tasks as a task thread would, through WorkingFolder.RunTask or directly through
 * TaskTrigger.ExecuteTask, Task.Execute and TaskEvents, and checks what they leave in
 * tb_TaskHistory. folder.History gives a task's history, which starts "1|" after a success and
 * "0|" after a failure, followed by the error text. The task kinds covered are script tasks with
 * P2BVariable substitution, DTS packages read from a file or from an msdb table, and email sent to
 * a local SmtpListener. Files such as nightly.dts, ran.txt and report.txt are written to the
 * working directory that the WorkingFolder sets up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace Torleren.Historian.TaskManager.Tests
{
	/// <summary>
	/// Tasks run through TaskTrigger.ExecuteTask as a task thread runs them, and what their runs rest on.
	/// </summary>
	public class TaskTriggerTests
	{
		[Fact]
		public void ScriptTaskEvaluatesItsVariablesAndWritesSuccessHistory()
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				// The script text holds P2BVariable placeholders, and the name and expression
				// pairs after it define them: DateSerial(2024, 2, 29) should become text
				// containing 2024, and Empty should become an empty string, so Main returns 0
				// (success) only when both are replaced.
				folder.AddScriptTask(1, "function Main() { return 'P2BVariable(\"day\")'.indexOf('2024') >= 0 && 'P2BVariable(\"none\")' == '' ? 0 : 1; }",
					"P2BVariable(\"day\")", "DateSerial(2024, 2, 29)", "P2BVariable(\"none\")", "Empty");

				Assert.True(folder.RunTask(1));
				Assert.Equal("1|", folder.History(1));
			}
		}

		/// <summary>
		/// One script returns a nonzero value (3), which counts as failure, and the other does not
		/// parse at all.
		/// </summary>
		[Theory]
		[InlineData("function Main() { return 3; }", "The JScript failed with return value: 3")]
		[InlineData("function Main( {", "ActiveX Script syntax error")]
		public void FailedTaskWritesItsErrorToHistoryAfterAnEarlierSuccess(string script, string error)
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				folder.AddScriptTask(1, "function Main() { return 0; }");
				folder.AddScriptTask(2, script);
				// The started event of task 2 cannot be queued without the event service's queue.
				folder.Execute("historian.db", "INSERT INTO tb_Events (ID, Name, Enabled) VALUES (10, 'a', 1); INSERT INTO tb_TaskEvents VALUES (2, 10, 1)");
				// The TMQueueHandler is never started; it only gives the trigger a handler to hand
				// work to.
				TaskTrigger trigger = new TaskTrigger(new Torleren.TorlerenSCADA.Reports.Interop.ScriptControlClass(),
					new TMQueueHandler(new Torleren.Historian.Licensing.LicensingManager()));

				// The same trigger runs task 1 successfully first, and then task 2 is expected to
				// fail with its own error in its history.
				Assert.True(trigger.ExecuteTask(1));
				Assert.False(trigger.ExecuteTask(2));
				Assert.StartsWith("0|", folder.History(2));
				Assert.Contains(error, folder.History(2));
				// Task 2's failure is expected to leave exactly one history row for it, and that
				// row has a null ExecutionStart.
				Assert.Equal(1L, folder.Scalar("historian.db", "SELECT count(*) FROM tb_TaskHistory WHERE ExecutionStart IS NULL AND TaskID = 2"));
			}
		}

		[Theory]
		[InlineData(TaskType.ActiveXScript)]
		[InlineData(TaskType.SendEmail)]
		public void TaskWhosePropertiesFailToLoadReportsItsOwnID(TaskType type)
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				// Task 3 is added with no properties at all, so loading them fails; the
				// TaskErrored handler records the ID it is given, and that ID is expected to be 3.
				folder.AddTask(3, type);
				Task task = type == TaskType.ActiveXScript ? new ActiveXTask(new Torleren.TorlerenSCADA.Reports.Interop.ScriptControlClass()) :
					new SendEmailTask(new Torleren.TorlerenSCADA.Reports.Interop.ScriptControlClass());
				int erroredID = 0;
				task.TaskErrored += (id, ex) => erroredID = id;

				task.Execute(WorkingFolder.ConnectionString, 3);
				Assert.Equal(3, erroredID);
			}
		}

		[Fact]
		public void TaskWithoutTaskRowFailsInExecuteTask()
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				// With no tb_Tasks row for 99, RunTask is expected to let a NullReferenceException
				// escape rather than return false.
				Assert.Throws<NullReferenceException>(() => folder.RunTask(99));
			}
		}

		[Fact]
		public void TaskEventsAreSplitByStateWithoutDisabledEvents()
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				folder.AddScriptTask(1, "function Main() { return 0; }");
				// Events 10, 11 and 12 are enabled and tied to states 1 (Started), 4 (Succeeded)
				// and 8 (Failed); event 13 is also tied to state 4 but is disabled, so Succeeded
				// gives only 11.
				folder.Execute("historian.db", "INSERT INTO tb_Events (ID, Name, Enabled) VALUES (10, 'a', 1), (11, 'b', 1), (12, 'c', 1), (13, 'd', 0);" +
					"INSERT INTO tb_TaskEvents VALUES (1, 10, 1), (1, 11, 4), (1, 12, 8), (1, 13, 4);");

				using (SqlConnection connection = new SqlConnection(WorkingFolder.ConnectionString))
				{
					TaskEvents events = new TaskEvents(connection, 1);
					Assert.Equal(new ArrayList { 10 }, events.GetEvents(EventState.Started));
					Assert.Equal(new ArrayList { 11 }, events.GetEvents(EventState.Succeeded));
					Assert.Equal(new ArrayList { 12 }, events.GetEvents(EventState.Failed));
				}
			}
		}

		/// <summary>
		/// Each package line is a step name, a tab and a command. The cases are a package read from
		/// a file, the same package read from a server, a package whose second step writes "broken"
		/// to standard error and exits with 4, and a task with neither a server nor a file name.
		/// </summary>
		[Theory]
		[InlineData(false, "first\techo one\nsecond\techo two > ran.txt\n", null)]
		[InlineData(true, "first\techo one\nsecond\techo two > ran.txt\n", null)]
		[InlineData(false, "first\techo one\nsecond\techo broken >&2; exit 4\n", "Package Errored, Name=Nightly\nDescription=broken")]
		[InlineData(null, "", "DTSPackageServer,DTSPackageFilename property is missing or empty for task id: 1")]
		public void DtsTaskRunsThePackageSteps(bool? fromServer, string package, string error)
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				string packageID = "{6B2B2C4E-0000-4000-8000-000000000001}";
				string versionID = "{6B2B2C4E-0000-4000-8000-000000000002}";
				List<string> properties = new List<string> { "DTSPackageName", "Nightly", "DTSPackageID", packageID, "DTSPackageVersionID", versionID };
				if (fromServer == true)
				{
					// The sysdtspackages row is matched by name, id and versionid to the
					// DTSPackageName, DTSPackageID and DTSPackageVersionID properties, and
					// packagedata holds the step lines.
					folder.Execute("msdb.db", "CREATE TABLE sysdtspackages (name nvarchar(128), id nvarchar(40), versionid nvarchar(40), packagedata ntext);" +
						"INSERT INTO sysdtspackages VALUES ('Nightly', @id, @versionid, @data)", "@id", packageID, "@versionid", versionID, "@data", package);
					properties.AddRange(new string[] { "DTSPackageServer", "msdb.db", "DTSPackageServerUsername", "sa" });
				}
				else if (fromServer == false)
				{
					File.WriteAllText("nightly.dts", package);
					properties.AddRange(new string[] { "DTSPackageFilename", "nightly.dts" });
				}
				folder.AddTask(1, TaskType.ExecuteDTSPackage, properties.ToArray());

				Assert.Equal(error == null, folder.RunTask(1));
				Assert.StartsWith(error == null ? "1|" : "0|", folder.History(1));
				Assert.Contains(error ?? "", folder.History(1));
				// Only the second step of the succeeding package writes ran.txt, so the file
				// exists exactly when the run succeeds.
				Assert.Equal(error == null, File.Exists("ran.txt"));
			}
		}

		[Fact]
		public void EmailTaskDeliversItsMessageWithItsAttachment()
		{
			using (WorkingFolder folder = new WorkingFolder())
			using (SmtpListener listener = new SmtpListener())
			{
				File.WriteAllText("report.txt", "figures");
				folder.AddTask(1, TaskType.SendEmail, "SmtpServer", "127.0.0.1", "FromLine", "historian@plant.example",
					"ToLine", "ops@plant.example;shift@plant.example", "CCLine", "manager@plant.example",
					"Subject", "Nightly report", "MessageText", "The figures are attached.", "FileAttachments", Path.GetFullPath("report.txt"));

				Assert.True(folder.RunTask(1));
				string mail = listener.Received();
				Assert.Contains("MAIL FROM:<historian@plant.example>", mail);
				Assert.Contains("RCPT TO:<ops@plant.example>", mail);
				Assert.Contains("RCPT TO:<shift@plant.example>", mail);
				Assert.Contains("RCPT TO:<manager@plant.example>", mail);
				Assert.Contains("Cc: manager@plant.example", mail);
				Assert.Contains("Subject: Nightly report", mail);
				Assert.Contains("The figures are attached.", mail);
				Assert.Contains("name=report.txt", mail);
				// The attachment is expected in base64, here the encoding of the ASCII bytes of
				// "figures".
				Assert.Contains(Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("figures")), mail);
				// The attached file is closed once the message is sent.
				new FileStream("report.txt", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
			}
		}

		[Fact]
		public void EmailTaskWithAMissingAttachmentFailsBeforeSending()
		{
			using (WorkingFolder folder = new WorkingFolder())
			using (SmtpListener listener = new SmtpListener())
			{
				// The attachment path does not exist, so the task should fail with the file name
				// in its history before any connection is made, leaving listener.Connected false.
				folder.AddTask(1, TaskType.SendEmail, "SmtpServer", "127.0.0.1", "FromLine", "historian@plant.example",
					"ToLine", "ops@plant.example", "FileAttachments", "missing-report.txt");

				Assert.False(folder.RunTask(1));
				Assert.Contains("missing-report.txt", folder.History(1));
				Assert.False(listener.Connected);
			}
		}
	}
}
