// Stand-in for the SQL Server and OLE DB commands (System.Data.SqlClient, System.Data.OleDb): the
// shared part of SqlCommand and OleDbCommand. Text is brought to SQLite before it runs; stored
// procedures run the bodies that the schema keeps in sys_Procedures (Name, Parameters, Body).
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace StandIns.Data
{
	/// <summary>
	/// A command on a stand-in connection.
	/// </summary>
	public abstract class StandInCommand : DbCommand
	{
		private static readonly Regex execStatement = new Regex(@"^EXEC(UTE)?\s+(?<name>[^\s]+)(\s+(?<args>.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private string commandText = "";
		private int commandTimeout = 30;
		private CommandType commandType = CommandType.Text;
		private UpdateRowSource updatedRowSource = UpdateRowSource.None;
		private StandInConnection connection;
		private readonly StandInParameterCollection parameters;

		protected StandInCommand(StandInParameterCollection parameters)
		{
			this.parameters = parameters;
		}

		#region Properties
		public override string CommandText
		{
			get { return commandText; }
			set { commandText = value ?? ""; }
		}

		public override int CommandTimeout
		{
			get { return commandTimeout; }
			set { commandTimeout = value; }
		}

		public override CommandType CommandType
		{
			get { return commandType; }
			set { commandType = value; }
		}

		public override bool DesignTimeVisible { get; set; }

		public override UpdateRowSource UpdatedRowSource
		{
			get { return updatedRowSource; }
			set { updatedRowSource = value; }
		}

		protected override DbConnection DbConnection
		{
			get { return connection; }
			set { connection = (StandInConnection)value; }
		}

		protected override DbParameterCollection DbParameterCollection
		{
			get { return parameters; }
		}

		protected override DbTransaction DbTransaction
		{
			get { return null; }
			set { }
		}
		#endregion

		#region Execution
		public override void Cancel()
		{
		}

		public override void Prepare()
		{
		}

		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			SqliteCommand command = connection.Sqlite.CreateCommand();
			command.CommandTimeout = commandTimeout;

			Match exec = execStatement.Match(commandText.Trim());
			if (commandType == CommandType.StoredProcedure)
			{
				string[] declared;
				command.CommandText = procedureBody(command, commandText.Trim(), out declared);
				bindByName(command);
			}
			else if (exec.Success)
			{
				string[] declared;
				command.CommandText = procedureBody(command, exec.Groups["name"].Value, out declared);
				string args = exec.Groups["args"].Value.Trim();
				bindInOrder(command, declared, args.Length == 0 ? new string[0] : args.Split(','));
			}
			else
			{
				command.CommandText = StandInDatabase.ToSqlite(commandText);
				bindByName(command);
			}
			return new StandInDataReader(command.ExecuteReader(), command);
		}

		public override int ExecuteNonQuery()
		{
			using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
			{
				fillOutputParameters(reader);
				while (reader.NextResult())
				{
				}
				reader.Close();
				return reader.RecordsAffected;
			}
		}

		public override object ExecuteScalar()
		{
			using (DbDataReader reader = ExecuteDbDataReader(CommandBehavior.Default))
			{
				return reader.Read() ? reader.GetValue(0) : null;
			}
		}
		#endregion

		#region Stored procedures
		/// <summary>
		/// The body of a stored procedure, in SQLite's form, and its parameter names in call order.
		/// </summary>
		private static string procedureBody(SqliteCommand command, string name, out string[] declared)
		{
			command.CommandText = "SELECT Parameters, Body FROM sys_Procedures WHERE Name = @name";
			command.Parameters.AddWithValue("@name", StandInDatabase.ToSqlite(name).Trim('[', ']'));
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				if (!reader.Read())
				{
					throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
				}
				declared = (reader.IsDBNull(0) ? "" : reader.GetString(0)).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				string body = reader.GetString(1);
				command.Parameters.Clear();
				return StandInDatabase.ToSqlite(body);
			}
		}

		/// <summary>
		/// Binds the input parameters of this command by their names.
		/// </summary>
		private void bindByName(SqliteCommand command)
		{
			foreach (DbParameter parameter in parameters)
			{
				if (parameter.Direction == ParameterDirection.Input || parameter.Direction == ParameterDirection.InputOutput)
				{
					command.Parameters.AddWithValue(sqliteName(parameter.ParameterName), StandInDatabase.ToSqliteValue(parameter.Value));
				}
			}
		}

		/// <summary>
		/// Binds the arguments of "EXEC name @a, 'text'" to the procedure's parameters in order: a
		/// parameter of this command or a literal.
		/// </summary>
		private void bindInOrder(SqliteCommand command, string[] declared, string[] args)
		{
			for (int i = 0; i < args.Length && i < declared.Length; i++)
			{
				string arg = args[i].Trim();
				object value = arg.StartsWith("@") ? parameters[arg].Value : arg.Trim('\'');
				command.Parameters.AddWithValue(sqliteName(declared[i].Trim()), StandInDatabase.ToSqliteValue(value));
			}
		}

		/// <summary>
		/// Output parameters take the first row of the result, by name.
		/// </summary>
		private void fillOutputParameters(DbDataReader reader)
		{
			bool read = false;
			foreach (DbParameter parameter in parameters)
			{
				if (parameter.Direction == ParameterDirection.Input)
				{
					continue;
				}
				if (!read && !(read = reader.Read()))
				{
					return;
				}
				for (int i = 0; i < reader.FieldCount; i++)
				{
					if (String.Compare(reader.GetName(i), parameter.ParameterName.TrimStart('@'), true) == 0)
					{
						parameter.Value = reader.GetValue(i);
					}
				}
			}
		}

		private static string sqliteName(string parameterName)
		{
			return parameterName.StartsWith("@") ? parameterName : "@" + parameterName;
		}
		#endregion
	}
}
