// Stand-in for the historian utilities' registry access (Torleren.Historian.Utilities.P2BRegistry):
// the registry is historian.ini in the working directory. INI sections are registry sections and
// keys are value names; a value that parses as an integer comes back as a boxed int (a DWORD), any
// other as a string, a missing one as null.
using System;
using System.Globalization;
using System.IO;

namespace Torleren.Historian.Utilities
{
	/// <summary>
	/// Reads the historian's settings.
	/// </summary>
	public class P2BRegistry
	{
		/// <summary>
		/// The file that holds the settings, in the working directory.
		/// </summary>
		private const string fileName = "historian.ini";

		/// <summary>
		/// The value of a key in a section, or null when the file, the section or the key is missing.
		/// </summary>
		public object GetP2BRegistryValue(string section, string key)
		{
			string path = Path.Combine(Directory.GetCurrentDirectory(), fileName);
			if (!File.Exists(path))
			{
				return null;
			}

			string currentSection = null;
			foreach (string rawLine in File.ReadAllLines(path))
			{
				string line = rawLine.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					currentSection = line.Substring(1, line.Length - 2).Trim();
					continue;
				}

				int equals = line.IndexOf('=');
				if (equals <= 0 || line.StartsWith(";") || String.Compare(currentSection, section, true) != 0
					|| String.Compare(line.Substring(0, equals).Trim(), key, true) != 0)
				{
					continue;
				}

				string value = line.Substring(equals + 1).Trim();
				int number;
				if (Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
				{
					return number;
				}
				return value;
			}
			return null;
		}
	}
}
