// Stand-in for the historian's licence manager (Torleren.Historian.Licensing): a licence server that
// always refuses. No product or version matches, no licence is current, and neither Oracle nor
// OPC DA connectivity is licensed. Licensing errors go to the licence manager's inbox, the file
// licensing-inbox.txt in the working directory, one line a message.
using System;
using System.Data.SqlClient;
using System.IO;
using StandIns.Historian;

namespace Torleren.Historian.Licensing
{
	/// <summary>
	/// The licence of the historian, as the licence manager reports it.
	/// </summary>
	public class LicensingManager
	{
		/// <summary>
		/// The modes that an unlicensed historian runs in.
		/// </summary>
		public enum LicenseMode
		{
			Mini,
			Demo
		}

		/// <summary>
		/// Raised when the licence mode changes; the refusing stand-in's mode never changes.
		/// </summary>
#pragma warning disable 67
		public event EventHandler LicenseModeChanged;
#pragma warning restore 67

		public bool ProductLicenseMatch
		{
			get { return false; }
		}

		public bool ProductVersionLicenseMatch
		{
			get { return false; }
		}

		public bool LicenseIsCurrent
		{
			get { return false; }
		}

		public bool OracleLicensed
		{
			get { return false; }
		}

		public bool OpcDALicensed
		{
			get { return false; }
		}

		/// <summary>
		/// The counts of historised tags and alarms that the historian holds.
		/// </summary>
		public HistorianInfo HistorianInfo
		{
			get
			{
				using (SqlConnection connection = HistoryTables.Open())
				{
					return new HistorianInfo(count(connection, "SELECT count(*) FROM (SELECT DISTINCT DataSource, TagName FROM hs_TagSamples)"),
						count(connection, "SELECT count(*) FROM (SELECT DISTINCT DataSource, Tag FROM hs_AlarmSummaries)"));
				}
			}
		}

		private static int count(SqlConnection connection, string query)
		{
			using (SqlCommand command = new SqlCommand(query, connection))
			{
				return (int)command.ExecuteScalar();
			}
		}
	}

	/// <summary>
	/// What the historian holds that the licence counts.
	/// </summary>
	public class HistorianInfo
	{
		private readonly int totalEnabledHistorisedTags;
		private readonly int totalEnabledHistorisedAlarms;

		public HistorianInfo(int totalEnabledHistorisedTags, int totalEnabledHistorisedAlarms)
		{
			this.totalEnabledHistorisedTags = totalEnabledHistorisedTags;
			this.totalEnabledHistorisedAlarms = totalEnabledHistorisedAlarms;
		}

		public int TotalEnabledHistorisedTags
		{
			get { return totalEnabledHistorisedTags; }
		}

		public int TotalEnabledHistorisedAlarms
		{
			get { return totalEnabledHistorisedAlarms; }
		}
	}

	/// <summary>
	/// The licence manager's rules.
	/// </summary>
	public static class LicensingManagerDataService
	{
		/// <summary>
		/// The most historised tags and alarms that mini mode allows.
		/// </summary>
		public const int MiniModeTagLimit = 25;
		public const int MiniModeAlarmLimit = 25;

		/// <summary>
		/// Mini while both counts are within mini mode's limits, else Demo.
		/// </summary>
		public static LicensingManager.LicenseMode MiniOrDemoMode(int historisedTags, int historisedAlarms)
		{
			if (historisedTags <= MiniModeTagLimit && historisedAlarms <= MiniModeAlarmLimit)
			{
				return LicensingManager.LicenseMode.Mini;
			}
			return LicensingManager.LicenseMode.Demo;
		}
	}

	/// <summary>
	/// The components that write to the licence manager.
	/// </summary>
	public enum ComponentID
	{
		HistorianTaskManager
	}

	/// <summary>
	/// The kinds of message that the licence manager takes.
	/// </summary>
	public enum MessageType
	{
		LicensingError
	}

	/// <summary>
	/// Writes to the licence manager's inbox.
	/// </summary>
	public static class NamedPipeClient
	{
		/// <summary>
		/// The licence manager's inbox, in the working directory.
		/// </summary>
		public const string InboxFileName = "licensing-inbox.txt";

		private static readonly object inboxLock = new object();

		/// <summary>
		/// Appends the message to the inbox as one tab-separated line.
		/// </summary>
		public static void WriteMessage(ComponentID component, MessageType messageType, DateTime time, string briefDescription, string detailDescription)
		{
			string line = String.Join("\t", new string[] { time.ToString("o"), component.ToString(), messageType.ToString(),
				oneLine(briefDescription), oneLine(detailDescription) });
			lock (inboxLock)
			{
				File.AppendAllText(InboxFileName, line + Environment.NewLine);
			}
		}

		private static string oneLine(string text)
		{
			return (text ?? "").Replace("\r", "").Replace("\n", "\\n").Replace("\t", " ");
		}
	}
}
