// Stand-in for the SQL Server and OLE DB connections (System.Data.SqlClient, System.Data.OleDb):
// the shared part of SqlConnection and OleDbConnection, one SQLite file per database.
using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace StandIns.Data
{
	/// <summary>
	/// A connection to the SQLite file that the connection string's Data Source names.
	/// </summary>
	public abstract class StandInConnection : DbConnection
	{
		private string connectionString;
		private SqliteConnection sqlite;

		protected StandInConnection(string connectionString)
		{
			this.connectionString = connectionString ?? "";
		}

		public override string ConnectionString
		{
			get { return connectionString; }
			set { connectionString = value ?? ""; }
		}

		public override string Database
		{
			get { return "main"; }
		}

		public override string DataSource
		{
			get { return StandInDatabase.FileName(connectionString); }
		}

		public override string ServerVersion
		{
			get { return Sqlite.ServerVersion; }
		}

		public override ConnectionState State
		{
			get { return sqlite == null ? ConnectionState.Closed : ConnectionState.Open; }
		}

		/// <summary>
		/// The open SQLite connection underneath.
		/// </summary>
		internal SqliteConnection Sqlite
		{
			get
			{
				if (sqlite == null)
				{
					throw new InvalidOperationException("The connection is not open.");
				}
				return sqlite;
			}
		}

		public override void Open()
		{
			if (sqlite == null)
			{
				sqlite = StandInDatabase.Open(connectionString);
			}
		}

		public override void Close()
		{
			if (sqlite != null)
			{
				sqlite.Dispose();
				sqlite = null;
			}
		}

		public override void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException("Each stand-in database is its own file.");
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			throw new NotSupportedException("The stand-in has no transactions.");
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				Close();
			}
			base.Dispose(disposing);
		}
	}
}
