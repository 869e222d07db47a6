/*
 * Abstract task base that reads alarm summary rows for one data source and time window from the
 * remote historian, passing both bounds in UTC; derived tasks still supply Execute.
 */
namespace Torleren.Historian.TaskManager {
	using System;
	using System.Data;
	using System.Data.OleDb;
	using System.Data.SqlClient;
	using System.Runtime.InteropServices;
	using Torleren.TorlerenSCADA.Reports.Interop;
	using Torleren.TorlerenSCADA.Reports.Tracing;
	using Torleren.Historian.HistorianConnector;
	using Torleren.Historian.Utilities;
	using Torleren.Historian.Historian;


	[Guid("651B2C92-1F4A-300E-AC67-44FB0BF45B5F")]
	public abstract class AlarmSummaryUpload : Task {
		#region Constants
		protected const string universalDateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
		#endregion

		public AlarmSummaryUpload(ScriptControl scriptControl) : base(scriptControl) {}

		protected System.Data.DataTable GetAlarmSummaryData(string datasource, DateTime fromTime, DateTime toTime, System.Type timeType) {

			IHistorian historian = Remote.GetHistorian();
			// The offset is taken at toTime, so a window that spans a daylight-saving change is
			// sent with the offset in force at its end.
			TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(toTime);
			return historian.ReadSummaryAlarm(datasource, fromTime.ToUniversalTime(), toTime.ToUniversalTime(), timeType, utcOffset);
		}
	}
}
