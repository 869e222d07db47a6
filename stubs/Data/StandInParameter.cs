// Stand-in for the SQL Server and OLE DB parameters (System.Data.SqlClient, System.Data.OleDb):
// the shared part of SqlParameter and OleDbParameter and of their collection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace StandIns.Data
{
	/// <summary>
	/// A named command parameter; its value is brought to SQLite when the command runs.
	/// </summary>
	public abstract class StandInParameter : DbParameter
	{
		private string parameterName = "";
		private string sourceColumn = "";
		private ParameterDirection direction = ParameterDirection.Input;
		private DataRowVersion sourceVersion = DataRowVersion.Current;
		private object value;

		/// <summary>
		/// Here DbType is only the value last set, starting at the enum's first member;
		/// SqlParameter instead infers its type from Value until one is set.
		/// </summary>
		public override DbType DbType { get; set; }

		public override ParameterDirection Direction
		{
			get { return direction; }
			set { direction = value; }
		}

		public override bool IsNullable { get; set; }

		public override string ParameterName
		{
			get { return parameterName; }
			set { parameterName = value ?? ""; }
		}

		public override int Size { get; set; }

		public override string SourceColumn
		{
			get { return sourceColumn; }
			set { sourceColumn = value ?? ""; }
		}

		public override bool SourceColumnNullMapping { get; set; }

		public override DataRowVersion SourceVersion
		{
			get { return sourceVersion; }
			set { sourceVersion = value; }
		}

		public override object Value
		{
			get { return this.value; }
			set { this.value = value; }
		}

		public override void ResetDbType()
		{
			// SqlParameter's reset goes back to inferring the type from Value; this stub fixes it
			// at String.
			DbType = DbType.String;
		}
	}

	/// <summary>
	/// The parameters of a stand-in command, found by name without regard to case.
	/// </summary>
	public abstract class StandInParameterCollection : DbParameterCollection
	{
		private readonly List<DbParameter> items = new List<DbParameter>();

		public override int Count
		{
			get { return items.Count; }
		}

		public override object SyncRoot
		{
			get { return ((ICollection)items).SyncRoot; }
		}

		public override int Add(object value)
		{
			// SqlParameterCollection throws for a null parameter or one already in another
			// collection; this stub adds either.
			items.Add((DbParameter)value);
			return items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
			{
				Add(value);
			}
		}

		public override void Clear()
		{
			items.Clear();
		}

		public override bool Contains(object value)
		{
			return items.Contains((DbParameter)value);
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)items).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
			return items.GetEnumerator();
		}

		public override int IndexOf(object value)
		{
			return items.IndexOf((DbParameter)value);
		}

		public override int IndexOf(string parameterName)
		{
			return items.FindIndex(delegate(DbParameter p) { return String.Compare(p.ParameterName, parameterName, true) == 0; });
		}

		public override void Insert(int index, object value)
		{
			items.Insert(index, (DbParameter)value);
		}

		public override void Remove(object value)
		{
			items.Remove((DbParameter)value);
		}

		public override void RemoveAt(int index)
		{
			items.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			items.RemoveAt(indexOfExisting(parameterName));
		}

		protected override DbParameter GetParameter(int index)
		{
			return items[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			return items[indexOfExisting(parameterName)];
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			items[index] = value;
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			items[indexOfExisting(parameterName)] = value;
		}

		private int indexOfExisting(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
			{
				throw new IndexOutOfRangeException("No parameter is named '" + parameterName + "'.");
			}
			return index;
		}
	}
}
