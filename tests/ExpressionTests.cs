/*
 * Runs the expressions that task properties hold through a Task, here an ActiveXTask over a new
 * ScriptControlClass. The tests cover three things: durations read as seconds, VBScript
 * expressions evaluated (with plain text passed through), and the P2BVariable and P2BDSLOOKUP
 * forms resolved against databases that a WorkingFolder creates. Each test that touches data
 * builds its rows with folder.Execute before evaluating and passes WorkingFolder.ConnectionString
 * so the task reads that folder's historian.db.
 */
using System;
using Torleren.Historian.HistorianConnector;
using Torleren.TorlerenSCADA.Reports.Interop;
using Xunit;

namespace Torleren.Historian.TaskManager.Tests
{
	/// <summary>
	/// The expressions that task properties hold, as Task evaluates them.
	/// </summary>
	public class ExpressionTests
	{
		/// <summary>
		/// Each call builds a new ActiveXTask over a new ScriptControlClass, so no test shares a
		/// task or its script control with another.
		/// </summary>
		private static Task newTask()
		{
			return new ActiveXTask(new ScriptControlClass());
		}

		/// <summary>
		/// The expected seconds for each case: "1h 30m" is 3600 + 1800 = 5400, "00:10:00" is 10
		/// minutes = 600, a bare "90" is taken as 90 seconds, and empty text as 0.
		/// </summary>
		[Theory]
		[InlineData("1h 30m", 5400)]
		[InlineData("00:10:00", 600)]
		[InlineData("90", 90)]
		[InlineData("", 0)]
		public void DurationsAreInSeconds(string duration, double seconds)
		{
			Assert.Equal(seconds, newTask().EvaluateDurationString(duration, WorkingFolder.ConnectionString));
		}

		[Fact]
		public void VBScriptExpressionsAreEvaluatedAndOtherTextIsItsOwnValue()
		{
			Task task = newTask();
			// DateAdd("h", 6, #2024-02-29#) gives 2024-02-29 06:00, and the + 1 adds one day;
			// because 2024 is a leap year, that lands on 2024-03-01 06:00.
			Assert.Equal(new DateTime(2024, 3, 1, 6, 0, 0), task.EvaluateExpression("DateAdd(\"h\", 6, #2024-02-29#) + 1", WorkingFolder.ConnectionString));
			// Text that does not evaluate as an expression is expected back unchanged, while
			// whitespace-only text is expected to raise ArgumentException.
			Assert.Equal("Plant North", task.EvaluateExpression("Plant North", WorkingFolder.ConnectionString));
			Assert.Throws<ArgumentException>(() => task.EvaluateExpression("  ", WorkingFolder.ConnectionString));
		}

		[Theory]
		[InlineData(null, "UndefinedP2BVariableException: Variable 'unit' undefined.")]
		[InlineData("Empty", "InvalidExpressionException: Expression invalid: 'Empty'.")]
		public void UndefinedOrEmptyVariableFailsTheTask(string unit, string error)
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				// Data source 2 ("Reports") holds the Settings table that tb_Tables row 1 points
				// at and is the task's source, and data source 1 ("Plant") is its destination.
				folder.Execute("historian.db", "INSERT INTO tb_DataSources (ID, Name, TypeID, ConnectionString) VALUES " +
					"(1, 'Plant', 0, 'Provider=TorlerenOLEDB;Data Source=plant.db'), (2, 'Reports', 1, 'Data Source=reports.db');" +
					"INSERT INTO tb_Tables (ID, DataSourceID, Name) VALUES (1, 2, 'Settings')");
				folder.Execute("reports.db", "CREATE TABLE Settings (Unit nvarchar(10), Setpoint float); INSERT INTO Settings VALUES ('U1', 50)");
				// The last pair names the task's variable and its value: with a null unit only
				// "other" is defined, so P2BVariable("unit") in the Where clause is undefined;
				// otherwise "unit" is defined with the given expression, here Empty.
				folder.AddTask(1, TaskType.DownloadSCADATagData, "SourceDataSourceID", "2", "SourceTableID", "1", "SourceColumns", "Setpoint",
					"SourceColumnTypes", "5", "Where", "Unit = P2BVariable(\"unit\")", "DestinationDataSourceID", "1",
					"DestinationColumns", "SP", "DestinationColumnTypes", "1", "DestinationColumnValues", "TIC1.SP",
					unit == null ? "P2BVariable(\"other\")" : "P2BVariable(\"unit\")", unit ?? "1");

				// The run is expected to fail and to write the exception's type and message into
				// task 1's history.
				Assert.False(folder.RunTask(1));
				Assert.Contains(error, folder.History(1));
			}
		}

		[Fact]
		public void DataSourceLookupGivesTheSingleCellOfItsQuery()
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				folder.Execute("historian.db", "INSERT INTO tb_DataSources (ID, Name, TypeID, ConnectionString) VALUES (5, 'Lab', 1, 'Data Source=lab.db')");
				folder.Execute("lab.db", "CREATE TABLE Limits (Name nvarchar(20), Value float); INSERT INTO Limits VALUES ('high', 80.5), ('low', 10)");
				Task task = newTask();

				// Limits has one row named 'high', so this query yields a single cell, 80.5.
				Assert.Equal(80.5, task.EvaluateExpression("P2BDSLOOKUP(5, \"SELECT Value FROM Limits WHERE Name = 'high'\")", WorkingFolder.ConnectionString));
				// The SQL may also come unquoted, with parentheses of its own inside the
				// P2BDSLOOKUP call.
				Assert.Equal(80.5, task.EvaluateExpression("P2BDSLOOKUP(5, SELECT Value FROM Limits WHERE Name IN ('high'))", WorkingFolder.ConnectionString));
				// A query that returns more than one cell (here two rows) is expected to raise
				// ArgumentException.
				Assert.Throws<ArgumentException>(() => task.EvaluateExpression("P2BDSLOOKUP(5, \"SELECT Value FROM Limits\")", WorkingFolder.ConnectionString));
				// There is no data source 6, so this lookup is expected to raise
				// ArgumentException.
				Assert.Throws<ArgumentException>(() => task.EvaluateExpression("P2BDSLOOKUP(6, \"SELECT 1\")", WorkingFolder.ConnectionString));
			}
		}

		[Fact]
		public void ControlSystemLookupReadsFromTheActiveServer()
		{
			using (WorkingFolder folder = new WorkingFolder())
			{
				// The connection string holds two alternatives separated by '/', one for server
				// CS-A (cs_a.db) and one for CS-B (cs_b.db), and each database holds a different
				// value for TIC1.
				folder.Execute("historian.db", "INSERT INTO tb_DataSources (ID, Name, TypeID, ConnectionString) VALUES (7, 'Plant', 0, " +
					"'Provider=TorlerenOLEDB;Server=CS-A;Data Source=cs_a.db/Provider=TorlerenOLEDB;Server=CS-B;Data Source=cs_b.db')");
				folder.Execute("cs_a.db", "CREATE TABLE Tags (Name nvarchar(20), Value float); INSERT INTO Tags VALUES ('TIC1', 1)");
				folder.Execute("cs_b.db", "CREATE TABLE Tags (Name nvarchar(20), Value float); INSERT INTO Tags VALUES ('TIC1', 2)");
				Remote.GetHistorian().WriteTags("Plant", new string[0], new string[0]);
				// The active computer for Plant is recorded as "cs-b" in lower case, and the
				// lookup below is expected to read 2.0 from CS-B's database.
				folder.Execute("historian.db", "INSERT INTO hs_ActiveComputers VALUES ('Plant', 'cs-b')");

				Assert.Equal(2.0, newTask().EvaluateExpression("P2BDSLOOKUP(7, \"SELECT Value FROM Tags WHERE Name = 'TIC1'\")", WorkingFolder.ConnectionString));
			}
		}
	}
}
