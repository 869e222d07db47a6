// Stand-in for the SQL Server and OLE DB data adapters and command builders (System.Data.SqlClient,
// System.Data.OleDb): the shared part. The builders make INSERT, UPDATE and DELETE commands from the
// key information of the select command's schema, with @p1, @p2... parameters.
using System;
using System.Data;
using System.Data.Common;

namespace StandIns.Data
{
	/// <summary>
	/// A data adapter that tells its command builder when a row is about to be saved.
	/// </summary>
	public abstract class StandInDataAdapter : DbDataAdapter
	{
		/// <summary>
		/// Raised before each row's command runs in Update.
		/// </summary>
		public event EventHandler<RowUpdatingEventArgs> RowUpdating;

		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			if (RowUpdating != null)
			{
				RowUpdating(this, value);
			}
		}
	}

	/// <summary>
	/// Makes the commands that save a stand-in adapter's changes.
	/// </summary>
	public abstract class StandInCommandBuilder : DbCommandBuilder
	{
		protected override void ApplyParameterInfo(DbParameter parameter, DataRow row, StatementType statementType, bool whereClause)
		{
		}

		protected override string GetParameterName(int parameterOrdinal)
		{
			return "@p" + parameterOrdinal;
		}

		protected override string GetParameterName(string parameterName)
		{
			return "@" + parameterName;
		}

		protected override string GetParameterPlaceholder(int parameterOrdinal)
		{
			return "@p" + parameterOrdinal;
		}

		protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
		{
			StandInDataAdapter standInAdapter = (StandInDataAdapter)adapter;
			if (adapter == DataAdapter)
			{
				standInAdapter.RowUpdating -= rowUpdating;
			}
			else
			{
				standInAdapter.RowUpdating += rowUpdating;
			}
		}

		private void rowUpdating(object sender, RowUpdatingEventArgs e)
		{
			RowUpdatingHandler(e);
		}
	}
}
