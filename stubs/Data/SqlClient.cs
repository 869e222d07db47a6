// Stand-in for SQL Server's ADO.NET provider (System.Data.SqlClient): thin classes over
// Microsoft.Data.Sqlite, one SQLite file per database named by the connection string's Data Source.
using System.Data;
using System.Data.Common;
using StandIns.Data;

namespace System.Data.SqlClient
{
	/// <summary>
	/// A connection to a stand-in SQL Server database.
	/// </summary>
	public class SqlConnection : StandInConnection
	{
		public SqlConnection() : base(null)
		{
		}

		public SqlConnection(string connectionString) : base(connectionString)
		{
		}

		public new SqlCommand CreateCommand()
		{
			return (SqlCommand)CreateDbCommand();
		}

		protected override DbCommand CreateDbCommand()
		{
			return new SqlCommand(null, this);
		}
	}

	/// <summary>
	/// A SQL Server command: text, a stored procedure or "EXEC name @a, @b".
	/// </summary>
	public class SqlCommand : StandInCommand
	{
		public SqlCommand() : this(null, null)
		{
		}

		public SqlCommand(string cmdText, SqlConnection connection) : base(new SqlParameterCollection())
		{
			CommandText = cmdText;
			Connection = connection;
		}

		public new SqlParameterCollection Parameters
		{
			get { return (SqlParameterCollection)base.Parameters; }
		}

		protected override DbParameter CreateDbParameter()
		{
			return new SqlParameter();
		}
	}

	/// <summary>
	/// A SQL Server command parameter.
	/// </summary>
	public class SqlParameter : StandInParameter
	{
		public SqlParameter()
		{
		}

		public SqlParameter(string parameterName, object value)
		{
			ParameterName = parameterName;
			Value = value;
		}

		public SqlDbType SqlDbType { get; set; }
	}

	/// <summary>
	/// The parameters of a SqlCommand.
	/// </summary>
	public class SqlParameterCollection : StandInParameterCollection
	{
		public SqlParameter AddWithValue(string parameterName, object value)
		{
			SqlParameter parameter = new SqlParameter(parameterName, value);
			Add(parameter);
			return parameter;
		}
	}

	/// <summary>
	/// Fills data sets from a SqlCommand and saves their changes.
	/// </summary>
	public class SqlDataAdapter : StandInDataAdapter
	{
		public SqlDataAdapter(SqlCommand selectCommand)
		{
			SelectCommand = selectCommand;
		}

		public SqlDataAdapter(string selectCommandText, SqlConnection selectConnection) : this(new SqlCommand(selectCommandText, selectConnection))
		{
		}

		public new SqlCommand SelectCommand
		{
			get { return (SqlCommand)base.SelectCommand; }
			set { base.SelectCommand = value; }
		}
	}

	/// <summary>
	/// Makes the commands that save a SqlDataAdapter's changes.
	/// </summary>
	public class SqlCommandBuilder : StandInCommandBuilder
	{
		public SqlCommandBuilder(SqlDataAdapter adapter)
		{
			DataAdapter = adapter;
		}
	}
}
