// Stand-in for SQL Server and the OLE DB providers (SQLNCLI11, OraOLEDB, TorlerenOLEDB): every
// database is one SQLite file, named by the connection string's Data Source and found relative to
// the working directory. This class opens those files and brings SQL Server and Oracle text, values
// and types to SQLite and back.
using System;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace StandIns.Data
{
	/// <summary>
	/// Opens the SQLite file of a connection string and translates commands, values and types.
	/// </summary>
	internal static class StandInDatabase
	{
		#region Constants
		/// <summary>
		/// DateTime values are written as text in this form, so they compare as text in order.
		/// </summary>
		internal const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

		private static readonly Regex dboPrefix = new Regex(@"\bdbo\.", RegexOptions.IgnoreCase);
		private static readonly Regex setDateFormat = new Regex(@"\bSET\s+DATEFORMAT\s+\w+", RegexOptions.IgnoreCase);
		private static readonly Regex convertCall = new Regex(@"\bCONVERT\s*\(", RegexOptions.IgnoreCase);
		#endregion

		#region Connections
		/// <summary>
		/// Opens the SQLite file that the Data Source of the connection string names. Provider,
		/// Server, Initial Catalog, User ID, Password and the like are accepted and ignored.
		/// </summary>
		internal static SqliteConnection Open(string connectionString)
		{
			SqliteConnection connection = new SqliteConnection("Data Source=" + Path.GetFullPath(FileName(connectionString)));
			connection.Open();
			connection.CreateFunction<string, string, string>("To_Char", toChar);
			connection.CreateFunction<string, string, string>("To_Date", toDate);
			return connection;
		}

		/// <summary>
		/// The Data Source of a connection string.
		/// </summary>
		internal static string FileName(string connectionString)
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
			builder.ConnectionString = connectionString;
			object fileName;
			if (!builder.TryGetValue("Data Source", out fileName) || Convert.ToString(fileName).Trim().Length == 0)
			{
				throw new ArgumentException("The connection string names no Data Source: " + connectionString);
			}
			return Convert.ToString(fileName).Trim();
		}
		#endregion

		#region Command text
		/// <summary>
		/// Brings SQL Server text to SQLite: dbo. prefixes and SET DATEFORMAT are dropped and
		/// CONVERT(type, expr) becomes CAST(expr AS type).
		/// </summary>
		internal static string ToSqlite(string text)
		{
			text = dboPrefix.Replace(text, "");
			text = setDateFormat.Replace(text, "");
			return convertToCast(text);
		}

		private static string convertToCast(string text)
		{
			Match match = convertCall.Match(text);
			if (!match.Success)
			{
				return text;
			}

			int start = match.Index + match.Length;
			int comma = -1;
			int depth = 0;
			for (int i = start; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '(')
				{
					depth++;
				}
				else if (c == ',' && depth == 0 && comma < 0)
				{
					comma = i;
				}
				else if (c == ')' && depth-- == 0)
				{
					if (comma < 0)
					{
						break;
					}
					string type = text.Substring(start, comma - start).Trim();
					string expression = convertToCast(text.Substring(comma + 1, i - comma - 1).Trim());
					return text.Substring(0, match.Index) + "CAST(" + expression + " AS " + type + ")" + convertToCast(text.Substring(i + 1));
				}
			}
			throw new ArgumentException("CONVERT needs a type and an expression: " + text);
		}

		/// <summary>
		/// Oracle's To_Char of a date: the stored text in the given Oracle format.
		/// </summary>
		private static string toChar(string value, string format)
		{
			if (value == null)
			{
				return null;
			}
			return DateTime.Parse(value, CultureInfo.InvariantCulture).ToString(dotNetFormat(format), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Oracle's To_Date: text in the given Oracle format read as a date, written in the
		/// stand-in's own date form.
		/// </summary>
		private static string toDate(string value, string format)
		{
			if (value == null)
			{
				return null;
			}
			return DateTime.ParseExact(value, dotNetFormat(format), CultureInfo.InvariantCulture).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
		}

		private static string dotNetFormat(string oracleFormat)
		{
			return new StringBuilder(oracleFormat.ToUpperInvariant())
				.Replace("YYYY", "yyyy").Replace("DD", "dd").Replace("HH24", "HH").Replace("MI", "mm").Replace("SS", "ss").ToString();
		}
		#endregion

		#region Values and types
		/// <summary>
		/// A parameter value as SQLite stores it.
		/// </summary>
		internal static object ToSqliteValue(object value)
		{
			if (value == null || value is DBNull)
			{
				return DBNull.Value;
			}
			if (value is DateTime)
			{
				return ((DateTime)value).ToString(DateTimeFormat, CultureInfo.InvariantCulture);
			}
			if (value is decimal)
			{
				return (double)(decimal)value;
			}
			if (value is Enum)
			{
				return Convert.ToInt64(value, CultureInfo.InvariantCulture);
			}
			return value;
		}

		/// <summary>
		/// The type SQL Server gives a column of the declared type. A column with no declared type
		/// takes SQLite's type of its value, an integer being an Int32.
		/// </summary>
		internal static Type MapType(string declaredType, Type sqliteType)
		{
			string name = (declaredType ?? "").ToLowerInvariant();
			int parenthesis = name.IndexOf('(');
			if (parenthesis >= 0)
			{
				name = name.Substring(0, parenthesis);
			}

			switch (name.Trim())
			{
				case "int":
				case "integer":
					return typeof(int);
				case "smallint":
					return typeof(short);
				case "tinyint":
					return typeof(byte);
				case "bigint":
					return typeof(long);
				case "bit":
					return typeof(bool);
				case "datetime":
				case "datetime2":
				case "smalldatetime":
				case "date":
					return typeof(DateTime);
				case "float":
				case "real":
					return typeof(double);
				case "decimal":
				case "numeric":
				case "money":
					return typeof(decimal);
				case "char":
				case "varchar":
				case "nchar":
				case "nvarchar":
				case "text":
				case "ntext":
					return typeof(string);
				case "sql_variant":
					return typeof(object);
				default:
					return sqliteType == typeof(long) ? typeof(int) : sqliteType;
			}
		}

		/// <summary>
		/// A value read from SQLite as the given type.
		/// </summary>
		internal static object ConvertValue(object value, Type type)
		{
			if (value is DBNull || value.GetType() == type || type == typeof(object))
			{
				return value;
			}
			if (type == typeof(DateTime))
			{
				return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
			}
			if (type == typeof(bool))
			{
				return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
			}
			return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}
		#endregion
	}
}
