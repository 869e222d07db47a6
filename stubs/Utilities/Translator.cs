// Stand-in for the historian utilities' duration parser (Torleren.Historian.Utilities.Translator).
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Torleren.Historian.Utilities
{
	/// <summary>
	/// Reads durations written as text.
	/// </summary>
	public static class Translator
	{
		private static readonly Regex clock = new Regex(@"^\s*(?<h>\d+):(?<m>\d{1,2}):(?<s>\d{1,2})\s*$");
		private static readonly Regex counts = new Regex(@"^(\s*\d+\s*[dhms])+\s*$", RegexOptions.IgnoreCase);
		private static readonly Regex count = new Regex(@"(?<n>\d+)\s*(?<unit>[dhms])", RegexOptions.IgnoreCase);

		/// <summary>
		/// A duration given as counts of days, hours, minutes and seconds ("1d 2h 30m 10s") or as
		/// "hh:mm:ss". Any other text is a FormatException.
		/// </summary>
		public static TimeSpan ParseDurationString(string text)
		{
			Match match = clock.Match(text);
			if (match.Success)
			{
				return new TimeSpan(number(match, "h"), number(match, "m"), number(match, "s"));
			}

			if (!counts.IsMatch(text))
			{
				throw new FormatException("'" + text + "' is not a duration.");
			}

			TimeSpan duration = TimeSpan.Zero;
			foreach (Match part in count.Matches(text))
			{
				int n = number(part, "n");
				switch (Char.ToLowerInvariant(part.Groups["unit"].Value[0]))
				{
					case 'd':
						duration += TimeSpan.FromDays(n);
						break;
					case 'h':
						duration += TimeSpan.FromHours(n);
						break;
					case 'm':
						duration += TimeSpan.FromMinutes(n);
						break;
					default:
						duration += TimeSpan.FromSeconds(n);
						break;
				}
			}
			return duration;
		}

		private static int number(Match match, string group)
		{
			return Int32.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
		}
	}
}
