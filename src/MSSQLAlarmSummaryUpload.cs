using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using Torleren.Historian.Utilities;

namespace Torleren.Historian.TaskManager
{    
	/// <summary>
	/// Registered as a COM-visible task class; the GUID identifies it to callers, so changing it
	/// breaks existing registrations.
	/// </summary>
	[Guid("7049c433-20d8-4c85-88a9-3bad5c76dae6")] 
	public class MSSQLAlarmSummaryUpload : AlarmSummaryUpload
	{
        const string sqlFieldQuotePrefix = "[";
        const string sqlFieldQuoteSuffix = "]";
        private int taskID;
		private string destinationConnectionString = "";

        public MSSQLAlarmSummaryUpload(Torleren.TorlerenSCADA.Reports.Interop.ScriptControl scriptControl)
            : base(scriptControl)
        {
        }


		#region BaseClass overrides

		public override void Execute(string connectionString, int taskID)
		{
			int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string methodName = "Execute():ThreadID=" + threadID;

			//---------------------------------------------------------
			// check input parameters are valid
			//---------------------------------------------------------
			if (connectionString == null)
			{
				this.OnError(taskID, new ArgumentNullException("connectionString"));
				return;
			}

			if (connectionString == string.Empty)
			{
				this.OnError(taskID, 
					new System.ArgumentException("connectionString can not be empty", 
					"connectionString"));
				return;
			}

			if (taskID <= 0)
			{
				this.OnError(taskID, 
					new System.ArgumentException("taskID should be greater than zero", 
					"taskID"));
				return;
			}


			//---------------------------------------------------------
			// initialise class level variables
			//---------------------------------------------------------
			this.connectionString = connectionString;
			this.taskID = taskID;

			this.OnStart(taskID);

			// *****************************
			// *** perform actual task
			// *****************************

			try
			{
				// Task settings are read through the historian connection string, not the
				// destination one.
				AlarmSummaryUploadTaskInfo ati = 
					new AlarmSummaryUploadTaskInfo(this.connectionString, taskID);

				// Source and destination column lists are paired by index throughout, so their
				// lengths must match before any lookup by position.
				if (ati.SourceColumns.Length != ati.DestinationColumns.Length)
					throw new System.ApplicationException("The number of columns for 'Source' and 'Destination' do not match.");

				//*** store destination connection string, because when it is opened
				//*** with OLE DB it may have a different format that opened by SQL connection
				this.destinationConnectionString = ati.DestinationConnectionString;

				// The destination connection string must be stored before this call, because
				// openConnection reads it from the field.
				using (SqlConnection cn = this.openConnection())
				{

					// Both window bounds come from configured expressions and must evaluate to
					// DateTime, otherwise the cast throws and the task reports an error.
					DateTime startDateTime = 
						(DateTime)this.EvaluateExpression(ati.StartDateTime, this.connectionString);

					DateTime endDateTime = 
						(DateTime)this.EvaluateExpression(ati.EndDateTime, this.connectionString);

					string onDateTimeColumn = 
						this.getOnDateTimeColumn(ati.SourceColumns, ati.DestinationColumns);

					//--- Check if the type for the time column is string or DateTime
					Type timeType = 
						this.getTimeTypeFromDestinationSchema(ati.DestinationTable, onDateTimeColumn, cn);

					DataTable sourceData = 
						this.GetAlarmSummaryData(ati.SourceDataSourceName, startDateTime, endDateTime, timeType);

					// The source table takes the destination table name so DataSet.Merge pairs it
					// with the destination table of the same name.
					sourceData.TableName = ati.DestinationTable;

					this.mergeSourceDestinationData(sourceData, ati, endDateTime, cn);

				}

				this.OnSuccess(taskID);
			}
			catch(System.Exception ex)
			{
				this.OnError(taskID, ex);
			}
		}
		#endregion


		#region Private Methods
		
		/// <summary>
		/// Verifies if the OnDateTime column in the destination is of type DateTime or type String.
		/// </summary>
		/// <param name="tableName">Destination Table Name.</param>
		/// <param name="columnName">Destination OnDateTime Column Name</param>
		/// <param name="cn">An open connection to the Destination database.</param>
		private Type getTimeTypeFromDestinationSchema(string tableName, string columnName, SqlConnection cn)
		{
			DataTable tableSchema = new DataTable(tableName);

			// FillSchema only reads column metadata, so no rows are fetched; the lookup below
			// throws if the column name is absent from the result.
			using (SqlDataAdapter ad = new SqlDataAdapter("Select " + this.AddCommandQuotes(columnName, sqlFieldQuotePrefix, sqlFieldQuoteSuffix) + " From " + tableName, cn))
				ad.FillSchema(tableSchema, SchemaType.Source);

			return tableSchema.Columns[columnName].DataType;
		}

		/// <summary>
		/// Filters source data by Source columns specified in the task,
		/// Fetches existing data records from the Destination with the same OnDateTime and Tag names,
		/// Merges the records.
		/// </summary>
		private void mergeSourceDestinationData(DataTable sourceDataTable, 
			AlarmSummaryUploadTaskInfo alarmUploadTask,
			DateTime endDateTime,
			SqlConnection cn)
		{
			// An empty source window does nothing: no destination query and no update.
			if (sourceDataTable.Rows.Count > 0)
			{
				// filter for required columns only
				this.filterRequiredDataColumns(sourceDataTable, alarmUploadTask.SourceColumns);

				DateTime fromTime;
				// SqlDateTime has about 3 ms resolution, so values are rounded to what SQL Server
				// stores; without this, keys such as 10:00:00.001 would not match stored
				// 10:00:00.000 rows and would be inserted again.
				if (sourceDataTable.Columns["OnDateTime"].DataType == typeof(System.DateTime))
				{
					foreach (DataRow dr in sourceDataTable.Rows)
					{
						// Truncate milliseconds.
						SqlDateTime t = new SqlDateTime((DateTime)dr["OnDateTime"]);
						dr["OnDateTime"] = t.Value;
					}
					fromTime = (DateTime)sourceDataTable.Compute("Min(OnDateTime)", "");
				}
				else
				{
					// A string time column relies on the minimum string also being the earliest
					// time, which holds only for a sortable fixed-width format.
					fromTime = DateTime.Parse((string)sourceDataTable.Compute("Min(OnDateTime)", ""));
				}


				// get all existing destination records that fall within the date range
				// record source records date range

				DataTable existingData = new DataTable(alarmUploadTask.DestinationTable);

				// The destination query starts at the earliest source time rather than the
				// configured start, so only rows that could collide are loaded.
				using (SqlDataAdapter ad = this.getExistingDataRecordsFromDestination(
					existingData.TableName, 
					alarmUploadTask.SourceColumns, 
					alarmUploadTask.DestinationColumns, 
					fromTime, 
					endDateTime, 
					cn))
				{
					ad.Fill(existingData);

					// The merge marks rows Added or Modified in existingData, and those row states
					// drive the update below.
					this.mergeSourceDestinationTables(sourceDataTable, existingData);

					// save merged data
					this.saveDestinationData(existingData, ad);
				}


			}
		}

		/// <summary>
		/// Creates a SQL connection to the specified destination database
		/// </summary>
		/// <returns>An open SQL connection.</returns>
		private SqlConnection openConnection()
		{
			// The provider keyword is removed because SqlConnection rejects it; the same string
			// may also be used with OLE DB.
			SqlConnection cn = 
				new SqlConnection(DataAccess.RemoveProvider(this.destinationConnectionString));

			try
			{
				cn.Open();
			}
			catch (System.Exception ex)
			{
				// The message shows the connection string with its password hidden; the cause is
				// kept as the inner exception.
				throw new System.ArgumentException("Invalid connection string: " + ((this.destinationConnectionString == null) ? "NULL" : hidePassword(this.destinationConnectionString)), ex);
			}

			return cn;
		}

		private int saveDestinationData(DataTable destinationDataTable, SqlDataAdapter ad)
		{
			// GetChanges returns null when the merge changed nothing, which is reported as 0 rows
			// saved.
			DataTable updatedData = destinationDataTable.GetChanges();

			if (updatedData != null)
				return ad.Update(updatedData);
			else
				return 0;
		}


		/// <summary>
		/// For existing rows in the destination update the column values based on 
		/// source data otherwise add the source rows as new items.
		/// 
		/// Merge two tables on primary key [TAG & TIME]
		/// </summary>
		private void mergeSourceDestinationTables(DataTable sourceDataTable, DataTable destinationDataTable)
		{

			// setup primary key
			destinationDataTable.PrimaryKey = new DataColumn[]{
								destinationDataTable.Columns["Tag"],
								destinationDataTable.Columns["OnDateTime"]};


			DataSet ds = new DataSet();
			ds.Tables.Add(destinationDataTable);

			try
			{
				// preserveChanges false lets source values overwrite destination values on
				// matching keys; MissingSchemaAction.Ignore drops source columns the destination
				// select lacks.
				ds.Merge(sourceDataTable, false, MissingSchemaAction.Ignore);
			}
			catch (System.InvalidCastException)
			{
				throw new System.ApplicationException("Data types defined for columns in the destination table" +
					" are not compatible with the corresponding columns in the source table");
			}
		}

		private SqlDataAdapter getExistingDataRecordsFromDestination(
			string tableName,
			string[] sourceColumns, 
			string[] destinationColumns, 
			DateTime startDateTime, 
			DateTime endDateTime, 
			SqlConnection cn)
		{
			// add 1 second to end time to make the end time exclusive
			endDateTime = endDateTime.AddSeconds(1.0);
			string sql = this.buildSelectStatement(sourceColumns, destinationColumns, tableName, startDateTime, endDateTime);
			
			SqlDataAdapter ad = new SqlDataAdapter(sql, cn);
			// need to add command builder to allow for updates to be done
			SqlCommandBuilder builder = new SqlCommandBuilder(ad);
            builder.QuotePrefix = sqlFieldQuotePrefix;
            builder.QuoteSuffix = sqlFieldQuoteSuffix;

			return ad;
		}


		private string buildSelectStatement(
			string[] sourceColumns,
			string[] destinationColumns, 
			string tableName, 
			DateTime fromTime, 
			DateTime toTime)
		{

			string fieldList = string.Empty;
			int onDateTimeIndex = -1;
			
			// build SQL field list, add field as alias if necessary
			for (int colIndex = 0; colIndex < sourceColumns.Length; colIndex++)
			{
                string fld = this.AddCommandQuotes(destinationColumns[colIndex], sqlFieldQuotePrefix, sqlFieldQuoteSuffix);

				// An alias is added only when the names differ, so merged columns always carry the
				// source names, such as Tag and OnDateTime.
				if (String.Compare(destinationColumns[colIndex], sourceColumns[colIndex], false) != 0) //case sensitive compare
                    fld += " AS " + this.AddCommandQuotes(sourceColumns[colIndex], sqlFieldQuotePrefix, sqlFieldQuoteSuffix);
                    
				if (fieldList == string.Empty)
                    fieldList = fld;
				else
                    fieldList += ", " + fld;



				// find onDateTimeField index, if found
				// stop searching. 
				if (onDateTimeIndex < 0  &&  String.Compare(sourceColumns[colIndex], 
					"OnDateTime", true) == 0)  //ignore case in compare
					onDateTimeIndex = colIndex;

			}

			if (onDateTimeIndex < 0)
				throw new System.ApplicationException("Could not find 'OnDateTime' column in the source table.");
			

            // SET DATEFORMAT ymd makes SQL Server read the date literals as year-month-day
            // whatever the login language; the bounds are inlined as text.
            string sql = "SET DATEFORMAT ymd SELECT {0} FROM {1} WHERE ('{2}' <= {4}) AND ({4} <= '{3}')";
			
			// use the destination column name [index] but add a file name alias to the field 
			// it is important to use the destination column name, as it might have been aliased elsewhere
			// [the destination table may be the result of a query/view]
            
            string sqlCommand = string.Format(
                sql, fieldList,
				tableName,
                fromTime.ToString(universalDateTimeFormat),
                toTime.ToString(universalDateTimeFormat),
				this.AddCommandQuotes(destinationColumns[onDateTimeIndex], sqlFieldQuotePrefix, sqlFieldQuoteSuffix));

            return sqlCommand;
		}

		/// <summary>
		/// Finds the alias to the OnDateTime column in the destination table.
		/// </summary>
		/// <param name="sourceColumns">Source Column Names from config.</param>
		/// <param name="destinationColumns">Alias name assigned for each column.</param>
		private string getOnDateTimeColumn(string[] sourceColumns, string[] destinationColumns)
		{
			bool found = false;
			string onDateTimeColumn = null;
			for (int i = 0; i < sourceColumns.Length; i++)
			{
				// Look for match, ignoring case
				if (String.Compare(sourceColumns[i], "OnDateTime", true) == 0)
				{
					found = true;
					onDateTimeColumn = destinationColumns[i];
					break;
				}
			}
			if (! found)
				throw new System.ApplicationException("The source field 'OnDateTime' has not been selected for this task");

			return onDateTimeColumn;
		}
		#endregion
	}

}
