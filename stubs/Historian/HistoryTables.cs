// Stand-in for the historian server's store: its data lives in tables of its own in the historian
// database (DataAccess.GetConnectionString()), made when missing. Times are kept in UTC as text.
//   hs_TagValues        current value of each tag
//   hs_TagSamples       history samples of each tag
//   hs_AlarmSummaries   alarm summaries
//   hs_ActiveComputers  the active computer of each redundant control system
using System.Data.SqlClient;
using Torleren.Historian.Utilities;

namespace StandIns.Historian
{
	/// <summary>
	/// Opens the historian stand-in's tables.
	/// </summary>
	internal static class HistoryTables
	{
		private const string schema =
			"CREATE TABLE IF NOT EXISTS hs_TagValues (DataSource nvarchar(255) NOT NULL, TagName nvarchar(255) NOT NULL, " +
			"Value nvarchar(255), Time datetime NOT NULL, PRIMARY KEY (DataSource, TagName));" +
			"CREATE TABLE IF NOT EXISTS hs_TagSamples (DataSource nvarchar(255) NOT NULL, TagName nvarchar(255) NOT NULL, " +
			"Time datetime NOT NULL, Value sql_variant, Quality int NOT NULL DEFAULT 192);" +
			"CREATE TABLE IF NOT EXISTS hs_AlarmSummaries (DataSource nvarchar(255) NOT NULL, Tag nvarchar(255) NOT NULL, " +
			"OnDateTime datetime NOT NULL, OffDateTime datetime, AckDateTime datetime, Name nvarchar(255), [Desc] nvarchar(255), " +
			"Category nvarchar(255), Comment nvarchar(255), SumState int, State_Desc nvarchar(255), Type nvarchar(255));" +
			"CREATE TABLE IF NOT EXISTS hs_ActiveComputers (DataSource nvarchar(255) NOT NULL PRIMARY KEY, Computer nvarchar(255) NOT NULL);";

		/// <summary>
		/// An open connection to the historian database, its tables made.
		/// </summary>
		internal static SqlConnection Open()
		{
			return Open(DataAccess.GetConnectionString());
		}

		/// <summary>
		/// An open connection to the given historian database, its tables made.
		/// </summary>
		internal static SqlConnection Open(string connectionString)
		{
			SqlConnection connection = new SqlConnection(DataAccess.RemoveProvider(connectionString));
			connection.Open();
			using (SqlCommand command = new SqlCommand(schema, connection))
			{
				command.ExecuteNonQuery();
			}
			return connection;
		}

		/// <summary>
		/// A command on the connection with its parameters, given as name and value pairs.
		/// </summary>
		internal static SqlCommand Command(SqlConnection connection, string text, params object[] parameters)
		{
			SqlCommand command = new SqlCommand(text, connection);
			for (int i = 0; i + 1 < parameters.Length; i += 2)
			{
				command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
			}
			return command;
		}
	}
}
