/*
 * Runs each kind of transfer task end to end. Each test builds a WorkingFolder, creates the
 * destination table in the matching SQLite file and seeds alarms, samples or rows. It then stores
 * a task with AddTask, runs it with RunTask, and checks the result with Scalar on the destination
 * or History on tb_TaskHistory. WorkingFolder changes the working directory, so every test wraps
 * it in using, and Dispose restores the directory and deletes the folder. Most expected times go
 * through local, because the assertions expect historian UTC times stored as local time.
 */
using System;
using Torleren.Historian.HistorianConnector;
using Torleren.TorlerenSCADA.Reports.Interop;
using Xunit;

namespace Torleren.Historian.TaskManager.Tests
{
	/// <summary>
	/// The upload and download tasks between the historian and the destination databases, run through
	/// TaskTrigger.ExecuteTask.
	/// </summary>
	public class TransferTaskTests
	{
		/// <summary>
		/// The window spans one day. Alarms and samples seeded days later fall outside it, and the
		/// assertions expect them to be left out.
		/// </summary>
		private const string window = "#2024-03-01 00:00:00#";
		private const string windowEnd = "#2024-03-02 00:00:00#";

		/// <summary>
		/// A working folder with the control system Plant (1), the SQL Server database Reports (2),
		/// the Oracle database Warehouse (3) and the historian's own tables.
		/// </summary>
		private static WorkingFolder newFolder()
		{
			WorkingFolder folder = new WorkingFolder();
			// IDs here are what tasks name in their properties. Data sources are 1 Plant, 2
			// Reports and 3 Warehouse. Tables are 1 Alarms, 2 ALARMS, 3 TagLog, 4 Trends, 5
			// History and 6 Settings. The attribute descriptions are what the tag upload writes to
			// its Description column.
			folder.Execute("historian.db", "INSERT INTO tb_DataSources (ID, Name, TypeID, ConnectionString) VALUES " +
				"(1, 'Plant', 0, 'Provider=TorlerenOLEDB;Server=CS-A;Data Source=plant.db'), " +
				"(2, 'Reports', 1, 'Provider=SQLNCLI11;Data Source=reports.db'), " +
				"(3, 'Warehouse', 2, 'Provider=OraOLEDB.Oracle;Data Source=warehouse.db');" +
				"INSERT INTO tb_Tables (ID, DataSourceID, Name) VALUES (1, 2, 'Alarms'), (2, 3, 'ALARMS'), (3, 2, 'TagLog'), " +
				"(4, 2, 'Trends'), (5, 2, 'History'), (6, 2, 'Settings');" +
				"INSERT INTO tb_Attributes (ID, DataSourceID, Name, Description, DataTypeID) VALUES " +
				"(1, 1, 'TIC1', 'Reactor temperature', 1), (2, 1, 'TIC2', 'Jacket temperature', 1)");
			Remote.GetHistorian().WriteTags("Plant", new string[0], new string[0]);
			return folder;
		}

		private static void addSample(WorkingFolder folder, string tag, string utcTime, object value)
		{
			// Time is UTC text with milliseconds, always under the Plant source, which tasks name
			// as SourceDataSourceID 1.
			folder.Execute("historian.db", "INSERT INTO hs_TagSamples (DataSource, TagName, Time, Value) VALUES ('Plant', @tag, @time, @value)",
				"@tag", tag, "@time", utcTime, "@value", value);
		}

		private static void addAlarm(WorkingFolder folder, string tag, string utcTime, string description)
		{
			// SumState is always 1, which is the State the alarm upload test expects to read back.
			folder.Execute("historian.db", "INSERT INTO hs_AlarmSummaries (DataSource, Tag, OnDateTime, [Desc], SumState) " +
				"VALUES ('Plant', @tag, @time, @description, 1)", "@tag", tag, "@time", utcTime, "@description", description);
		}

		private static string local(string utcTime)
		{
			// Marks the parsed text as UTC so ToLocalTime applies the machine's offset, then
			// formats with milliseconds. For example, 10:00:00 UTC becomes 11:00:00.000 under a
			// UTC+1 zone, so the assertions hold in any time zone.
			return DateTime.SpecifyKind(DateTime.Parse(utcTime), DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff");
		}

		/// <summary>
		/// The cases cover a datetime time column, a text one, and a column name containing a
		/// space, which the CREATE brackets.
		/// </summary>
		[Theory]
		[InlineData("OnTime", "datetime")]
		[InlineData("OnTime", "nvarchar(30)")]
		[InlineData("On Time", "datetime")]
		public void AlarmUploadToSqlServerAddsTheWindowsAlarmsThenUpdatesThem(string timeColumn, string timeType)
		{
			using (WorkingFolder folder = newFolder())
			{
				// The key of tag and time is what the second run meets again. The assertion
				// expects the existing row's Description to change rather than a second row to
				// appear.
				folder.Execute("reports.db", "CREATE TABLE Alarms (AlarmTag nvarchar(50), [" + timeColumn + "] " + timeType + ", Description nvarchar(100), State int, " +
					"PRIMARY KEY (AlarmTag, [" + timeColumn + "]))");
				addAlarm(folder, "TIC1", "2024-03-01 10:00:00.000", "High");
				addAlarm(folder, "TIC2", "2024-03-01 11:00:00.000", "Low");
				addAlarm(folder, "TIC1", "2024-03-05 10:00:00.000", "Later");
				// SourceColumns and DestinationColumns are pipe lists paired by position, so Tag
				// goes to AlarmTag, OnDateTime to the time column, and so on.
				folder.AddTask(1, TaskType.UploadSCADAAlarm, "SourceDataSourceID", "1", "DestinationDataSourceID", "2", "DestinationTableID", "1",
					"SourceColumns", "Tag|OnDateTime|Desc|SumState", "DestinationColumns", "AlarmTag|" + timeColumn + "|Description|State",
					"P2BVariable(\"StartDateTime\")", window, "P2BVariable(\"EndDateTime\")", windowEnd);

				Assert.True(folder.RunTask(1));
				// The description changes between runs, so only an update by the second run can
				// produce "Very high".
				folder.Execute("historian.db", "UPDATE hs_AlarmSummaries SET [Desc] = 'Very high' WHERE [Desc] = 'High'");
				Assert.True(folder.RunTask(1));

				// Only the two alarms in the window are expected. TIC1 shows its updated
				// description, and the later alarm is absent.
				Assert.Equal("TIC1 " + local("2024-03-01 10:00:00") + " Very high 1, TIC2 " + local("2024-03-01 11:00:00") + " Low 1",
					folder.Scalar("reports.db", "SELECT group_concat(AlarmTag || ' ' || [" + timeColumn + "] || ' ' || Description || ' ' || State, ', ') FROM Alarms"));
			}
		}

		[Fact]
		public void AlarmUploadToAnUnreachableDestinationFailsWithoutShowingItsPassword()
		{
			using (WorkingFolder folder = newFolder())
			{
				// The folder "absent" does not exist, so opening the database fails. The password
				// only gives the history something to mask.
				folder.Execute("historian.db", "UPDATE tb_DataSources SET ConnectionString = 'Data Source=absent/reports.db;User ID=sa;Password=Secret42' WHERE ID = 2");
				folder.AddTask(1, TaskType.UploadSCADAAlarm, "SourceDataSourceID", "1", "DestinationDataSourceID", "2", "DestinationTableID", "1",
					"SourceColumns", "Tag|OnDateTime", "DestinationColumns", "AlarmTag|OnTime",
					"P2BVariable(\"StartDateTime\")", window, "P2BVariable(\"EndDateTime\")", windowEnd);

				Assert.False(folder.RunTask(1));
				// The history is expected to show the connection string with the password replaced
				// by five asterisks, followed by SQLite's own open error.
				Assert.Contains("Invalid connection string: Data Source=absent/reports.db;User ID=sa;Password=*****", folder.History(1));
				Assert.Contains("unable to open database file", folder.History(1));
				Assert.DoesNotContain("Secret42", folder.History(1));
			}
		}

		[Fact]
		public void AlarmUploadToOracleIsRefusedByTheLicenceGateAndLandsWhenRunDirectly()
		{
			using (WorkingFolder folder = newFolder())
			{
				folder.Execute("warehouse.db", "CREATE TABLE ALARMS (TAG nvarchar(50), ONDATETIME datetime, DESCRIPTION nvarchar(100), " +
					"PRIMARY KEY (TAG, ONDATETIME))");
				addAlarm(folder, "TIC1", "2024-03-01 10:00:00.000", "High");
				folder.AddTask(1, TaskType.UploadSCADAAlarm, "SourceDataSourceID", "1", "DestinationDataSourceID", "3", "DestinationTableID", "2",
					"SourceColumns", "Tag|OnDateTime|Desc", "DestinationColumns", "TAG|ONDATETIME|DESCRIPTION",
					"P2BVariable(\"StartDateTime\")", window, "P2BVariable(\"EndDateTime\")", windowEnd);

				// Through RunTask, whose queue handler gets the LicensingManager, the run is
				// expected to fail and write nothing.
				Assert.False(folder.RunTask(1));
				Assert.Equal(0L, folder.Scalar("warehouse.db", "SELECT count(*) FROM ALARMS"));

				OracleAlarmSummaryUpload upload = new OracleAlarmSummaryUpload(new ScriptControlClass());
				upload.Execute(WorkingFolder.ConnectionString, 1);
				// Runs twice against the same key. The assertions still expect success and a
				// single row.
				upload.Execute(WorkingFolder.ConnectionString, 1);
				Assert.Equal(TaskExecutionResult.Success, upload.ExecutionResult);
				Assert.Equal("TIC1 " + local("2024-03-01 10:00:00") + " High",
					folder.Scalar("warehouse.db", "SELECT group_concat(TAG || ' ' || ONDATETIME || ' ' || DESCRIPTION) FROM ALARMS"));
			}
		}

		[Fact]
		public void TagUploadWritesEachKindOfColumn()
		{
			using (WorkingFolder folder = newFolder())
			{
				folder.Execute("reports.db", "CREATE TABLE TagLog (Stamp datetime, TagName nvarchar(50), Reading float, Site nvarchar(50), " +
					"Calc int, Description nvarchar(100))");
				// These values are the expected Readings: 12.5 for TIC1 and 7.25 for TIC2.
				Remote.GetHistorian().WriteTags("Plant", new string[] { "TIC1", "TIC2" }, new string[] { "12.5", "7.25" });
				// Each source column has a type and a value, paired by position. Per the
				// assertion, "TIC1;TIC2" yields one reading per tag. The quoted "North" lands only
				// on the first row, leaving TIC2's Site null. "2 * 21" becomes 42 on both rows.
				folder.AddTask(1, TaskType.UploadSCADATagData, "SourceDataSourceID", "1", "DestinationDataSourceID", "2", "DestinationTableID", "3",
					"SourceColumns", "Stamp|Tag|Reading|Site|Calc|Description", "SourceColumnTypes", "4|4|1|2|3|4",
					"SourceColumnValues", "DateTime|Tag|TIC1;TIC2|\"North\"|2 * 21|Description",
					"DestinationColumns", "Stamp|TagName|Reading|Site|Calc|Description");

				Assert.True(folder.RunTask(1));
				Assert.Equal("TIC1 12.5 North 42 Reactor temperature, TIC2 7.25 - 42 Jacket temperature",
					folder.Scalar("reports.db", "SELECT group_concat(TagName || ' ' || Reading || ' ' || ifnull(Site, '-') || ' ' || Calc || ' ' || Description, ', ') FROM TagLog"));
				// Stamp is expected to be the current time, within five minutes, not a time in the
				// window.
				Assert.Equal(2L, folder.Scalar("reports.db", "SELECT count(*) FROM TagLog WHERE Stamp >= '" + DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm") + "'"));
			}
		}

		[Theory]
		[InlineData("TIC1.SP;TIC2.SP|TIC1.MODE;TIC2.MODE", "TIC1.MODE=MAN TIC1.SP=60 TIC2.MODE=MAN TIC2.SP=60")]
		[InlineData("TIC1.SP;TIC2.SP", "TIC1.SP=60 TIC2.SP=60")]
		public void TagDownloadWritesTheFilteredSourceValuesToTheHistorian(string destinationValues, string tags)
		{
			using (WorkingFolder folder = newFolder())
			{
				folder.Execute("reports.db", "CREATE TABLE Settings (Unit nvarchar(10), Setpoint float, Mode nvarchar(10));" +
					"INSERT INTO Settings VALUES ('U1', 50, 'AUTO'), ('U1', 60, 'MAN'), ('U2', 99, 'OFF')");
				// The Where clause takes the unit variable, given with its SQL quotes, so it reads
				// Unit = 'U1'. Both U1 rows match and U2 is filtered out. The expected values are
				// the second U1 row's, 60 and MAN.
				folder.AddTask(1, TaskType.DownloadSCADATagData, "SourceDataSourceID", "2", "SourceTableID", "6", "SourceColumns", "Setpoint|Mode",
					"SourceColumnTypes", "5|5", "Where", "Unit = P2BVariable(\"unit\")", "P2BVariable(\"unit\")", "\"'U1'\"",
					"DestinationDataSourceID", "1", "DestinationColumns", "SP|MD", "DestinationColumnTypes", "1|1",
					"DestinationColumnValues", destinationValues);

				Assert.True(folder.RunTask(1));
				// With one value group only the SP tags are written. With two, each semicolon list
				// receives the matching source column.
				Assert.Equal(tags,
					folder.Scalar("historian.db", "SELECT group_concat(TagName || '=' || Value, ' ') FROM (SELECT * FROM hs_TagValues WHERE DataSource = 'Plant' ORDER BY TagName)"));
			}
		}

		[Theory]
		[InlineData(TaskType.UploadSCADATagData, "sourceDataSourceID")]
		[InlineData(TaskType.UploadSCADATrends, "sourceDataSourceID")]
		[InlineData(TaskType.DownloadSCADATagData, "sourceConnectionString,sourceTableName")]
		public void TransferTaskWithoutItsSourceReportsTheMissingProperties(TaskType type, string missing)
		{
			using (WorkingFolder folder = newFolder())
			{
				// Every property the three task types need is present except the source ones, so
				// only the source can be reported as missing.
				folder.AddTask(1, type, "SourceColumns", "Tag", "SourceColumnTypes", "4", "SourceColumnValues", "Tag", "SourceTags", "TIC1",
					"P2BVariable(\"StartDateTime\")", window, "P2BVariable(\"EndDateTime\")", windowEnd, "P2BVariable(\"SamplePeriod\")", "1m",
					"DestinationDataSourceID", "2", "DestinationTableID", "3", "DestinationColumns", "TagName", "DestinationColumnTypes", "1",
					"DestinationColumnValues", "TIC1.SP");

				Assert.False(folder.RunTask(1));
				// The download task is expected to name two properties, sourceConnectionString and
				// sourceTableName, rather than sourceDataSourceID.
				Assert.Contains(missing + " property is missing or empty for task id: 1", folder.History(1));
			}
		}

		[Fact]
		public void TrendUploadWritesTheWindowsSamples()
		{
			using (WorkingFolder folder = newFolder())
			{
				folder.Execute("reports.db", "CREATE TABLE Trends (SampleTime datetime, Tag nvarchar(50), Reading float, Quality int)");
				addSample(folder, "TIC1", "2024-03-01 10:00:00.000", 10);
				addSample(folder, "TIC1", "2024-03-01 10:01:00.000", 11);
				addSample(folder, "TIC2", "2024-03-01 10:00:00.000", 20);
				// Outside the window, so three of the four samples are expected in Trends.
				addSample(folder, "TIC2", "2024-03-04 10:00:00.000", 21);
				folder.AddTask(1, TaskType.UploadSCADATrends, "SourceDataSourceID", "1", "SourceTags", "TIC1|TIC2", "SourceColumns", "Time|TagName|Value|Quality",
					"SourceColumnStyle", "1", "P2BVariable(\"StartDateTime\")", window, "P2BVariable(\"EndDateTime\")", windowEnd,
					"P2BVariable(\"SamplePeriod\")", "1m", "DestinationDataSourceID", "2", "DestinationTableID", "4",
					"DestinationColumns", "SampleTime|Tag|Reading|Quality");

				Assert.True(folder.RunTask(1));
				// Rows are ordered by time, then tag, so the two 10:00 samples come before TIC1's
				// 10:01 one. Readings show ".0" because they come back from a float column.
				Assert.Equal(local("2024-03-01 10:00:00") + " TIC1 10.0, " + local("2024-03-01 10:00:00") + " TIC2 20.0, " + local("2024-03-01 10:01:00") + " TIC1 11.0",
					folder.Scalar("reports.db", "SELECT group_concat(SampleTime || ' ' || Tag || ' ' || Reading, ', ') FROM (SELECT * FROM Trends ORDER BY SampleTime, Tag)"));
			}
		}

		[Theory]
		[InlineData("0", "10.0 20.75")]
		[InlineData("30m", "10.0 15.375 20.75")]
		public void HistorianTagUploadWritesRawOrInterpolatedSamples(string samplePeriod, string values)
		{
			using (WorkingFolder folder = newFolder())
			{
				folder.Execute("reports.db", "CREATE TABLE History (TagName nvarchar(50), SampleTime datetime, Value float, Quality int, DataType smallint)");
				addSample(folder, "TIC1", "2024-03-01 10:00:00.000", 10);
				addSample(folder, "TIC1", "2024-03-01 11:00:00.000", 20.75);
				// SourceTags names attribute 1, TIC1 of Plant, which the expected TagName shows as
				// Plant.TIC1.
				folder.AddTask(1, TaskType.UploadHistorianTagData, "SourceTags", "1", "SourceHistorianFolderID", "1",
					"SourceColumns", "Name|TimeStamp|Value|QualityFlags|Type", "P2BVariable(\"StartDateTime\")", window,
					"P2BVariable(\"EndDateTime\")", windowEnd, "P2BVariable(\"SamplePeriod\")", samplePeriod,
					"DestinationDataSourceID", "2", "DestinationTableID", "5", "DestinationColumns", "TagName|SampleTime|Value|Quality|DataType");

				Assert.True(folder.RunTask(1));
				Assert.Equal(values, folder.Scalar("reports.db", "SELECT group_concat(Value, ' ') FROM History"));
				// Unlike the other uploads, this one expects the stored UTC text unchanged, plus
				// DataType 1.
				Assert.Equal("Plant.TIC1 2024-03-01 10:00:00.000 1", folder.Scalar("reports.db", "SELECT TagName || ' ' || SampleTime || ' ' || DataType FROM History LIMIT 1"));
			}
		}
	}
}
