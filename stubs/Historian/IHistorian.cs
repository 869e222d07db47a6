// Stand-in for the historian server's client interface (Torleren.Historian.Historian.IHistorian),
// served by the stand-in HistorianServer through HistorianConnector.Remote.
using System;
using System.Data;

namespace Torleren.Historian.Historian
{
	/// <summary>
	/// The historian server's operations that the task manager calls.
	/// </summary>
	public interface IHistorian
	{
		/// <summary>
		/// The computer that is active for a redundant control system.
		/// </summary>
		string GetActiveComputer(string dataSourceName);

		/// <summary>
		/// The alarm summaries that came on between the UTC bounds, in local time by the offset.
		/// </summary>
		DataTable ReadSummaryAlarm(string dataSourceName, DateTime fromTime, DateTime toTime, Type timeType, TimeSpan utcOffset);

		/// <summary>
		/// The current values of the tags: time, TagName and value in columns 0 to 2.
		/// </summary>
		DataTable ReadTags(string dataSourceName, string[] tags, TimeSpan utcOffset);

		/// <summary>
		/// Sets the current values of the tags.
		/// </summary>
		void WriteTags(string dataSourceName, string[] tagNames, string[] tagValues);

		/// <summary>
		/// The samples of the tags between the UTC bounds, tabular (1) or cross-tab (2).
		/// </summary>
		DataTable ReadTrends(string dataSourceName, string[] tags, DateTime startTime, DateTime endTime, int samplePeriod, int columnStyle, TimeSpan utcOffset);
	}
}
