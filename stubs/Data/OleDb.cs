// Stand-in for the OLE DB providers (System.Data.OleDb: SQLNCLI11, OraOLEDB, TorlerenOLEDB): thin
// classes over Microsoft.Data.Sqlite, one SQLite file per database or control system named by the
// connection string's Data Source; the Provider and Server parts are ignored.
using System.Data.Common;
using StandIns.Data;

namespace System.Data.OleDb
{
	/// <summary>
	/// A connection to a stand-in OLE DB data source.
	/// </summary>
	public class OleDbConnection : StandInConnection
	{
		public OleDbConnection(string connectionString) : base(connectionString)
		{
		}

		protected override DbCommand CreateDbCommand()
		{
			return new OleDbCommand(null, this);
		}
	}

	/// <summary>
	/// An OLE DB command.
	/// </summary>
	public class OleDbCommand : StandInCommand
	{
		public OleDbCommand(string cmdText, OleDbConnection connection) : base(new OleDbParameterCollection())
		{
			CommandText = cmdText;
			Connection = connection;
		}

		protected override DbParameter CreateDbParameter()
		{
			return new OleDbParameter();
		}
	}

	/// <summary>
	/// An OLE DB command parameter.
	/// </summary>
	public class OleDbParameter : StandInParameter
	{
	}

	/// <summary>
	/// The parameters of an OleDbCommand.
	/// </summary>
	public class OleDbParameterCollection : StandInParameterCollection
	{
	}

	/// <summary>
	/// Fills data sets from an OLE DB select and saves their changes.
	/// </summary>
	public class OleDbDataAdapter : StandInDataAdapter
	{
		public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
		{
			SelectCommand = new OleDbCommand(selectCommandText, selectConnection);
		}
	}

	/// <summary>
	/// Makes the commands that save an OleDbDataAdapter's changes.
	/// </summary>
	public class OleDbCommandBuilder : StandInCommandBuilder
	{
		public OleDbCommandBuilder(OleDbDataAdapter adapter)
		{
			DataAdapter = adapter;
		}
	}
}
