// Stand-in for the historian server (Torleren.Historian.HistorianConnector.Remote and the server it
// reaches): answers from the stand-in's own tables in the historian database (see HistoryTables).
// ReadTrends gives the samples as they are stored; it does not resample by the sample period.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using StandIns.Data;
using StandIns.Historian;
using Torleren.Historian.Historian;

namespace Torleren.Historian.HistorianConnector
{
	/// <summary>
	/// The way to the historian server.
	/// </summary>
	public static class Remote
	{
		/// <summary>
		/// A client of the historian server.
		/// </summary>
		public static IHistorian GetHistorian()
		{
			return new HistorianServer();
		}
	}

	/// <summary>
	/// The historian server's operations over the stand-in's tables.
	/// </summary>
	internal class HistorianServer : IHistorian
	{
		private const int tabular = 1;

		public string GetActiveComputer(string dataSourceName)
		{
			using (SqlConnection connection = HistoryTables.Open())
			using (SqlCommand command = HistoryTables.Command(connection,
				"SELECT Computer FROM hs_ActiveComputers WHERE DataSource = @dataSource", "@dataSource", dataSourceName))
			{
				object computer = command.ExecuteScalar();
				if (computer == null)
				{
					throw new InvalidOperationException("No active computer is known for '" + dataSourceName + "'.");
				}
				return (string)computer;
			}
		}

		public DataTable ReadSummaryAlarm(string dataSourceName, DateTime fromTime, DateTime toTime, Type timeType, TimeSpan utcOffset)
		{
			DataTable stored = fill("SELECT Tag, OnDateTime, OffDateTime, AckDateTime, Name, [Desc], Category, Comment, SumState, State_Desc, Type " +
				"FROM hs_AlarmSummaries WHERE DataSource = @dataSource AND OnDateTime >= @fromTime AND OnDateTime <= @toTime ORDER BY OnDateTime",
				"@dataSource", dataSourceName, "@fromTime", fromTime, "@toTime", toTime);

			DataTable alarms = new DataTable("AlarmSummary");
			foreach (DataColumn column in stored.Columns)
			{
				alarms.Columns.Add(column.ColumnName, column.DataType == typeof(DateTime) ? timeType : column.DataType);
			}
			foreach (DataRow row in stored.Rows)
			{
				object[] values = row.ItemArray;
				for (int i = 0; i < values.Length; i++)
				{
					if (values[i] is DateTime)
					{
						DateTime local = (DateTime)values[i] + utcOffset;
						values[i] = timeType == typeof(string) ? (object)local.ToString(StandInDatabase.DateTimeFormat, CultureInfo.InvariantCulture) : local;
					}
				}
				alarms.Rows.Add(values);
			}
			return alarms;
		}

		public DataTable ReadTags(string dataSourceName, string[] tags, TimeSpan utcOffset)
		{
			DataTable values = new DataTable("Tags");
			values.Columns.Add("Time", typeof(DateTime));
			values.Columns.Add("TagName", typeof(string));
			values.Columns.Add("Value", typeof(string));

			using (SqlConnection connection = HistoryTables.Open())
			{
				foreach (string tag in tags)
				{
					using (SqlCommand command = HistoryTables.Command(connection,
						"SELECT Time, TagName, Value FROM hs_TagValues WHERE DataSource = @dataSource AND TagName = @tagName",
						"@dataSource", dataSourceName, "@tagName", tag))
					using (IDataReader reader = command.ExecuteReader())
					{
						if (reader.Read())
						{
							values.Rows.Add(reader.GetDateTime(0) + utcOffset, reader.GetString(1), reader.GetValue(2));
						}
					}
				}
			}
			return values;
		}

		public void WriteTags(string dataSourceName, string[] tagNames, string[] tagValues)
		{
			using (SqlConnection connection = HistoryTables.Open())
			{
				for (int i = 0; i < tagNames.Length; i++)
				{
					using (SqlCommand command = HistoryTables.Command(connection,
						"INSERT OR REPLACE INTO hs_TagValues (DataSource, TagName, Value, Time) VALUES (@dataSource, @tagName, @value, @time)",
						"@dataSource", dataSourceName, "@tagName", tagNames[i], "@value", tagValues[i], "@time", DateTime.UtcNow))
					{
						command.ExecuteNonQuery();
					}
				}
			}
		}

		public DataTable ReadTrends(string dataSourceName, string[] tags, DateTime startTime, DateTime endTime, int samplePeriod, int columnStyle, TimeSpan utcOffset)
		{
			DataTable trends = new DataTable("Trends");
			trends.Columns.Add("Time", typeof(DateTime));
			if (columnStyle == tabular)
			{
				trends.Columns.Add("TagName", typeof(string));
				trends.Columns.Add("Value", typeof(object));
				trends.Columns.Add("Quality", typeof(int));
			}
			else
			{
				foreach (string tag in tags)
				{
					trends.Columns.Add(tag, typeof(object));
				}
			}

			Dictionary<DateTime, DataRow> rowsByTime = new Dictionary<DateTime, DataRow>();
			foreach (string tag in tags)
			{
				DataTable samples = fill("SELECT Time, Value, Quality FROM hs_TagSamples " +
					"WHERE DataSource = @dataSource AND TagName = @tagName AND Time >= @startTime AND Time <= @endTime ORDER BY Time",
					"@dataSource", dataSourceName, "@tagName", tag, "@startTime", startTime, "@endTime", endTime);
				foreach (DataRow sample in samples.Rows)
				{
					DateTime time = (DateTime)sample["Time"] + utcOffset;
					if (columnStyle == tabular)
					{
						trends.Rows.Add(time, tag, sample["Value"], sample["Quality"]);
						continue;
					}

					DataRow row;
					if (!rowsByTime.TryGetValue(time, out row))
					{
						row = trends.Rows.Add(time);
						rowsByTime.Add(time, row);
					}
					row[tag] = sample["Value"];
				}
			}

			trends.DefaultView.Sort = "Time";
			return trends.DefaultView.ToTable();
		}

		private static DataTable fill(string query, params object[] parameters)
		{
			DataTable table = new DataTable();
			using (SqlConnection connection = HistoryTables.Open())
			using (SqlDataAdapter adapter = new SqlDataAdapter(HistoryTables.Command(connection, query, parameters)))
			{
				adapter.Fill(table);
			}
			return table;
		}
	}
}
