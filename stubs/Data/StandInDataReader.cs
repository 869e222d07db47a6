// Stand-in for the SQL Server and OLE DB data readers (System.Data.SqlClient, System.Data.OleDb):
// reads a SQLite result with the types SQL Server gives its columns, in the values and in
// GetSchemaTable, whose key information the command builders use.
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace StandIns.Data
{
	/// <summary>
	/// A SQLite data reader whose columns have SQL Server's types.
	/// </summary>
	internal class StandInDataReader : DbDataReader
	{
		private readonly SqliteDataReader reader;
		private readonly SqliteCommand command;
		private Type[] fieldTypes;

		internal StandInDataReader(SqliteDataReader reader, SqliteCommand command)
		{
			this.reader = reader;
			this.command = command;
			this.fieldTypes = new Type[reader.FieldCount];
		}

		#region Result sets
		public override int Depth
		{
			get { return reader.Depth; }
		}

		public override int FieldCount
		{
			get { return reader.FieldCount; }
		}

		public override bool HasRows
		{
			get { return reader.HasRows; }
		}

		public override bool IsClosed
		{
			get { return reader.IsClosed; }
		}

		public override int RecordsAffected
		{
			get { return reader.RecordsAffected; }
		}

		public override bool Read()
		{
			return reader.Read();
		}

		public override bool NextResult()
		{
			bool next = reader.NextResult();
			fieldTypes = new Type[reader.FieldCount];
			return next;
		}

		public override void Close()
		{
			reader.Close();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				reader.Dispose();
				// Disposing the reader also disposes the SQLite command it was made with, which
				// SqlDataReader does not do to its command.
				command.Dispose();
			}
			base.Dispose(disposing);
		}

		public override IEnumerator GetEnumerator()
		{
			return new DbEnumerator(this);
		}

		/// <summary>
		/// SQLite's schema with SQL Server's types, naming only the base table and column.
		/// </summary>
		public override DataTable GetSchemaTable()
		{
			DataTable schema = reader.GetSchemaTable();
			foreach (DataRow row in schema.Rows)
			{
				row[SchemaTableColumn.DataType] = GetFieldType((int)row[SchemaTableColumn.ColumnOrdinal]);
				// Base server, catalog and schema names are always null here, whereas
				// SqlDataReader fills them in when key information is asked for.
				row[SchemaTableOptionalColumn.BaseServerName] = DBNull.Value;
				row[SchemaTableOptionalColumn.BaseCatalogName] = DBNull.Value;
				row[SchemaTableColumn.BaseSchemaName] = DBNull.Value;
			}
			return schema;
		}
		#endregion

		#region Columns
		public override string GetName(int ordinal)
		{
			return reader.GetName(ordinal);
		}

		public override int GetOrdinal(string name)
		{
			return reader.GetOrdinal(name);
		}

		public override string GetDataTypeName(int ordinal)
		{
			return reader.GetDataTypeName(ordinal);
		}

		/// <summary>
		/// The type by the column's declared type, fixed for the result set at its first use.
		/// </summary>
		public override Type GetFieldType(int ordinal)
		{
			if (fieldTypes[ordinal] == null)
			{
				fieldTypes[ordinal] = StandInDatabase.MapType(reader.GetDataTypeName(ordinal), reader.GetFieldType(ordinal));
			}
			return fieldTypes[ordinal];
		}
		#endregion

		#region Values
		public override object this[int ordinal]
		{
			get { return GetValue(ordinal); }
		}

		public override object this[string name]
		{
			get { return GetValue(GetOrdinal(name)); }
		}

		public override object GetValue(int ordinal)
		{
			return StandInDatabase.ConvertValue(reader.GetValue(ordinal), GetFieldType(ordinal));
		}

		public override int GetValues(object[] values)
		{
			int count = Math.Min(values.Length, FieldCount);
			for (int i = 0; i < count; i++)
			{
				values[i] = GetValue(i);
			}
			return count;
		}

		public override bool IsDBNull(int ordinal)
		{
			return reader.IsDBNull(ordinal);
		}

		public override bool GetBoolean(int ordinal)
		{
			// The typed getters here and below convert the value with Convert, so a column of
			// another type is converted where SqlDataReader throws an InvalidCastException.
			return Convert.ToBoolean(GetValue(ordinal));
		}

		public override byte GetByte(int ordinal)
		{
			return Convert.ToByte(GetValue(ordinal));
		}

		public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			return reader.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
		}

		public override char GetChar(int ordinal)
		{
			return Convert.ToChar(GetValue(ordinal));
		}

		public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
		{
			return reader.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
		}

		public override DateTime GetDateTime(int ordinal)
		{
			return Convert.ToDateTime(GetValue(ordinal));
		}

		public override decimal GetDecimal(int ordinal)
		{
			return Convert.ToDecimal(GetValue(ordinal));
		}

		public override double GetDouble(int ordinal)
		{
			return Convert.ToDouble(GetValue(ordinal));
		}

		public override float GetFloat(int ordinal)
		{
			return Convert.ToSingle(GetValue(ordinal));
		}

		public override Guid GetGuid(int ordinal)
		{
			return reader.GetGuid(ordinal);
		}

		public override short GetInt16(int ordinal)
		{
			return Convert.ToInt16(GetValue(ordinal));
		}

		public override int GetInt32(int ordinal)
		{
			return Convert.ToInt32(GetValue(ordinal));
		}

		public override long GetInt64(int ordinal)
		{
			return Convert.ToInt64(GetValue(ordinal));
		}

		public override string GetString(int ordinal)
		{
			return Convert.ToString(GetValue(ordinal));
		}
		#endregion
	}
}
