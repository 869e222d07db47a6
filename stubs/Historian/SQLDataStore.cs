// Stand-in for the historian's history store (Torleren.Historian.ServiceCore and
// Torleren.Historian.Utilities.Historian.CreateDataStore): reads the samples that the historian
// stand-in keeps in hs_TagSamples of the historian database (see HistoryTables).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using StandIns.Historian;
using Torleren.Historian.ServiceCore.Common;
using Torleren.Historian.ServiceCore.DataStore;

namespace Torleren.Historian.ServiceCore.Common
{
	/// <summary>
	/// One sample of a tag whose values may be of any type.
	/// </summary>
	public class VariableSample
	{
		public long Time;
		public object Value;
		public int Quality;
	}
}

namespace Torleren.Historian.ServiceCore.DataStore
{
	/// <summary>
	/// The history of the tags in a historian database.
	/// </summary>
	public class SQLDataStore : IDisposable
	{
		private readonly string connectionString;

		internal SQLDataStore(string connectionString)
		{
			this.connectionString = connectionString;
		}

		/// <summary>
		/// A new, closed connection to the store's database.
		/// </summary>
		public SqlConnection CreateSqlConnection()
		{
			return new SqlConnection(connectionString);
		}

		/// <summary>
		/// The samples of a tag between the UTC bounds: tag, time (ticks), value and quality.
		/// </summary>
		public DataTable ReadRawTable(string dataSourceName, string tagName, DateTime fromTime, DateTime toTime, Type sampleType)
		{
			DataTable table = newTable();
			foreach (VariableSample sample in readSamples(dataSourceName, tagName))
			{
				if (sample.Time >= fromTime.Ticks && sample.Time <= toTime.Ticks)
				{
					table.Rows.Add(tagName, sample.Time, sample.Value, sample.Quality);
				}
			}
			return table;
		}

		/// <summary>
		/// The values of a tag at every sample period (in ticks) from the start time to the end
		/// time, linear between the samples around each time; times outside the samples are left out.
		/// </summary>
		public DataTable ReadInterpolatedTable(string dataSourceName, string tagName, DateTime fromTime, DateTime toTime, long samplePeriod, Type sampleType)
		{
			DataTable table = newTable();
			List<VariableSample> samples = readSamples(dataSourceName, tagName);
			for (long time = fromTime.Ticks; time <= toTime.Ticks; time += samplePeriod)
			{
				int next = samples.FindIndex(delegate(VariableSample s) { return s.Time >= time; });
				if (next < 0 || (samples[next].Time > time && next == 0))
				{
					continue;
				}

				VariableSample after = samples[next];
				VariableSample before = after.Time == time ? after : samples[next - 1];
				double value = Convert.ToDouble(before.Value);
				if (after.Time != before.Time)
				{
					value += (Convert.ToDouble(after.Value) - value) * (time - before.Time) / (after.Time - before.Time);
				}
				table.Rows.Add(tagName, time, value, before.Quality);
			}
			return table;
		}

		public void Dispose()
		{
		}

		private static DataTable newTable()
		{
			DataTable table = new DataTable("Samples");
			table.Columns.Add("TagName", typeof(string));
			table.Columns.Add("Time", typeof(long));
			table.Columns.Add("Value", typeof(object));
			table.Columns.Add("Quality", typeof(int));
			return table;
		}

		private List<VariableSample> readSamples(string dataSourceName, string tagName)
		{
			List<VariableSample> samples = new List<VariableSample>();
			using (SqlConnection connection = HistoryTables.Open(connectionString))
			using (SqlCommand command = HistoryTables.Command(connection,
				"SELECT Time, Value, Quality FROM hs_TagSamples WHERE DataSource = @dataSource AND TagName = @tagName ORDER BY Time",
				"@dataSource", dataSourceName, "@tagName", tagName))
			using (IDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					VariableSample sample = new VariableSample();
					sample.Time = reader.GetDateTime(0).Ticks;
					sample.Value = reader.GetValue(1);
					sample.Quality = reader.GetInt32(2);
					samples.Add(sample);
				}
			}
			return samples;
		}
	}
}

namespace Torleren.Historian.Utilities
{
	/// <summary>
	/// Access to the historian's history store.
	/// </summary>
	public static class Historian
	{
		/// <summary>
		/// The history store of the historian database that the connection string names.
		/// </summary>
		public static SQLDataStore CreateDataStore(string connectionString, FileAccess access)
		{
			return new SQLDataStore(connectionString);
		}
	}
}
