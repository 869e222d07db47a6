// Stand-in for the historian utilities' data access helpers (Torleren.Historian.Utilities):
// the configuration database's connection string from historian.ini and connection-string parsing.
using System;
using System.Collections.Generic;

namespace Torleren.Historian.Utilities
{
	/// <summary>
	/// Connection strings of the historian's databases.
	/// </summary>
	public static class DataAccess
	{
		/// <summary>
		/// The historian.ini section and key that hold the configuration database's connection string.
		/// </summary>
		private const string databaseSection = "Database";
		private const string connectionStringKey = "ConnectionString";

		/// <summary>
		/// The configuration database's connection string, or null when historian.ini has none.
		/// </summary>
		public static string GetConnectionString()
		{
			object value = new P2BRegistry().GetP2BRegistryValue(databaseSection, connectionStringKey);
			return value == null ? null : value.ToString();
		}

		/// <summary>
		/// The connection string without its Provider part.
		/// </summary>
		public static string RemoveProvider(string connectionString)
		{
			if (connectionString == null)
			{
				return null;
			}

			List<string> parts = new List<string>();
			foreach (string part in connectionString.Split(';'))
			{
				if (String.Compare(keyOf(part), "Provider", true) != 0)
				{
					parts.Add(part);
				}
			}
			return String.Join(";", parts.ToArray());
		}

		/// <summary>
		/// The server (Server, else Data Source), user (UID or User ID) and password (PWD or
		/// Password) of a connection string; each is empty when missing.
		/// </summary>
		public static void ParseConnectionString(string connectionString, ref string server, ref string uid, ref string pwd)
		{
			Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			foreach (string part in connectionString.Split(';'))
			{
				int equals = part.IndexOf('=');
				if (equals > 0)
				{
					values[keyOf(part)] = part.Substring(equals + 1).Trim();
				}
			}

			server = firstOf(values, "Server", "Data Source");
			uid = firstOf(values, "UID", "User ID");
			pwd = firstOf(values, "PWD", "Password");
		}

		private static string keyOf(string part)
		{
			int equals = part.IndexOf('=');
			return (equals < 0 ? part : part.Substring(0, equals)).Trim();
		}

		private static string firstOf(Dictionary<string, string> values, string key, string otherKey)
		{
			string value;
			if (values.TryGetValue(key, out value) || values.TryGetValue(otherKey, out value))
			{
				return value;
			}
			return String.Empty;
		}
	}

	/// <summary>
	/// Connection-string helpers under the name that part of the task manager uses.
	/// </summary>
	public static class ConnectionString
	{
		/// <summary>
		/// The connection string without its Provider part.
		/// </summary>
		public static string RemoveProvider(string connectionString)
		{
			return DataAccess.RemoveProvider(connectionString);
		}
	}

	/// <summary>
	/// The kinds of data source; tb_DataSources.TypeID holds these values.
	/// </summary>
	public enum DataSourceType
	{
		MSSQLServer = 1,
		Oracle = 2,
		OpcDA = 3
	}
}
