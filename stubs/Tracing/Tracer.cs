// Stand-in for the tracing library (Torleren.TorlerenSCADA.Reports.Tracing): each event at or under
// the tracer's level is written as one line to standard error. The level is TraceLevel under the
// tracer's RegistrySection in historian.ini (a number or a level name), information when absent.
using System;
using System.Globalization;
using Torleren.Historian.Utilities;

namespace Torleren.TorlerenSCADA.Reports.Tracing
{
	/// <summary>
	/// Trace levels, from errors to the most detail; a level has several names.
	/// </summary>
	public enum TraceLevelEnum
	{
		Error = 1,
		error = Error,
		Low = Error,
		Warning = 2,
		warning = Warning,
		Medium = Warning,
		Information = 3,
		information = Information,
		Info = Information,
		Normal = Information,
		Detail = 4,
		Detailed = Detail,
		High = Detail,
		diagnostic = Detail,
		Verbose = 5,
		Debug = Verbose
	}

	/// <summary>
	/// Event numbers of the diagnostic samples.
	/// </summary>
	public enum TraceSampleEnum
	{
		FATAL = 0,
		DiagL1 = 1,
		DiagL2 = 2,
		DiagL3 = 3
	}

	/// <summary>
	/// Writes the events of one class.
	/// </summary>
	public class Tracer
	{
		private const string traceLevelKey = "TraceLevel";

		private readonly Type type;
		private string registrySection;
		private TraceLevelEnum traceLevel = TraceLevelEnum.Information;

		public Tracer(Type type)
		{
			this.type = type;
		}

		/// <summary>
		/// The historian.ini section that holds this tracer's level.
		/// </summary>
		public string RegistrySection
		{
			get { return registrySection; }
			set
			{
				registrySection = value;
				object level = new P2BRegistry().GetP2BRegistryValue(value, traceLevelKey);
				if (level is int)
				{
					traceLevel = (TraceLevelEnum)(int)level;
				}
				else if (level != null)
				{
					traceLevel = (TraceLevelEnum)Enum.Parse(typeof(TraceLevelEnum), (string)level, true);
				}
			}
		}

		public TraceLevelEnum TraceLevel
		{
			get { return traceLevel; }
		}

		/// <summary>
		/// Writes the event when its level is at or under the tracer's.
		/// </summary>
		public void LogEvent(string source, decimal id, string text, TraceLevelEnum level)
		{
			if (level <= traceLevel)
			{
				string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + (int)level + " "
					+ type.Name + "." + source + " [" + id + "] " + text;
				Console.Error.WriteLine(line.Replace("\r", "").Replace("\n", " | "));
			}
		}
	}
}
