using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.OleDb;

namespace Torleren.Historian.TaskManager
{    
	/// <summary>
	/// Registered as a COM-visible task class; the GUID must stay stable for existing
	/// registrations.
	/// </summary>
	[Guid("D9714A5A-311B-4f1d-9955-966E659C6605")] 
	public class OracleAlarmSummaryUpload : AlarmSummaryUpload
	{
        const string oracleFieldQuotePrefix = "\"";
        const string oracleFieldQuoteSuffix = "\"";
        private int taskID;

        public OracleAlarmSummaryUpload(Torleren.TorlerenSCADA.Reports.Interop.ScriptControl scriptControl)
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
				// read source and destination database details
				AlarmSummaryUploadTaskInfo ati = 
					new AlarmSummaryUploadTaskInfo(this.connectionString, taskID);

				// This replaces the connectionString field with the destination string; the task
				// info has already been read, so later uses of the field refer to the destination.
				this.setDestinationConnectionString(ati.DestinationConnectionString);

				DateTime startDateTime = 
					(DateTime)this.EvaluateExpression(ati.StartDateTime, this.connectionString);

				DateTime endDateTime = 
					(DateTime)this.EvaluateExpression(ati.EndDateTime, this.connectionString);

				string onDateTimeColumn = 
					this.getOnDateTimeColumn(ati.SourceColumns, ati.DestinationColumns);

				// This uses the field set by setDestinationConnectionString above, that is the
				// destination database.
				using (OleDbConnection cn = new OleDbConnection(this.connectionString))
				{
					cn.Open();

					//---------------------------------------
					// Check if the type for the time column is string or DateTime
					//---------------------------------------
					Type timeType = 
						this.getTimeTypeFromDestinationSchema(ati.DestinationTable, onDateTimeColumn, cn);

					DataTable sourceData = 
						this.GetAlarmSummaryData(ati.SourceDataSourceName, startDateTime, endDateTime, timeType);

					sourceData.TableName = ati.DestinationTable;

					this.mergeSourceDestinationData(sourceData, ati, endDateTime, timeType, cn);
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
		private Type getTimeTypeFromDestinationSchema(string tableName, string columnName, OleDbConnection cn)
		{
			DataTable tableSchema = new DataTable(tableName);
			using (OleDbDataAdapter ad = new OleDbDataAdapter("Select " + this.AddCommandQuotes(columnName, oracleFieldQuotePrefix, oracleFieldQuoteSuffix) + " From " + tableName, cn))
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
			Type timeType,
			OleDbConnection cn)
		{
			if (sourceDataTable.Rows.Count > 0)
			{
				// filter for required columns only
				this.filterRequiredDataColumns(sourceDataTable, alarmUploadTask.SourceColumns);

				DateTime fromTime;
				// Compute returns the column's own type, so the branch follows the actual data
				// rather than timeType.
				object minOnDateTime = sourceDataTable.Compute("Min(OnDateTime)", "");
				if (minOnDateTime.GetType() == typeof(System.DateTime))
				{
					fromTime = (DateTime)minOnDateTime;
				}
				else
				{
					// The string branch assumes a form DateTime.Parse accepts under the current
					// culture, and that the lexical minimum is the earliest time.
					fromTime = DateTime.Parse((string)minOnDateTime);
				}

				// get all existing destination records that fall within the date range
				// record source records date range

				DataTable existingData = new DataTable(alarmUploadTask.DestinationTable);

				// timeType is passed through because the WHERE clause differs for date and string
				// columns.
				using (OleDbDataAdapter ad = this.getExistingDataRecordsFromDestination(
						   alarmUploadTask.DestinationTable,
						   alarmUploadTask.SourceColumns, 
						   alarmUploadTask.DestinationColumns, 
						   fromTime, 
						   endDateTime, 
						   timeType,
						   cn))
				{
					ad.Fill(existingData);

					this.mergeSourceDestinationTables(sourceDataTable, existingData);

					// save merged data
					this.saveDestinationData(existingData, ad);
				}
			}
		}



		private void setDestinationConnectionString(string destinationConnectionString)
		{
			string cnStr = destinationConnectionString;

			// if not specified, then use the Oracle OLE DB provider
			if (cnStr.IndexOf("Provider=") == -1)
				cnStr = "Provider=OraOLEDB.Oracle;" + cnStr;

			this.connectionString = cnStr;
		}


		private int saveDestinationData(DataTable destinationDataTable, OleDbDataAdapter ad)
		{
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
																  destinationDataTable.Columns["TAG"],
																  destinationDataTable.Columns["ONDATETIME"]};


			DataSet ds = new DataSet();
			ds.Tables.Add(destinationDataTable);

			try
			{
				// Merge overwrites matching keys with source values and ignores source columns
				// missing from the destination.
				ds.Merge(sourceDataTable, false, MissingSchemaAction.Ignore);
			}
			catch (System.InvalidCastException)
			{
				throw new System.ApplicationException("Data types defined for columns in the destination table" +
					" are not compatible with the corresponding columns in the source table");
			}
		}

		private OleDbDataAdapter getExistingDataRecordsFromDestination(
			string tableName,
			string[] sourceColumns, 
			string[] destinationColumns, 
			DateTime startDateTime, 
			DateTime endDateTime, 
			Type timeType,
			OleDbConnection cn)
		{
			// add 1 second to end time to make the end time exclusive
			endDateTime = endDateTime.AddSeconds(1.0);
			string sql = this.buildSelectStatement(sourceColumns, destinationColumns, tableName, startDateTime, endDateTime, timeType);
			
			OleDbDataAdapter ad = new OleDbDataAdapter(sql, cn);
			// need to add command builder to allow for updates to be done
			OleDbCommandBuilder builder = new OleDbCommandBuilder(ad);
            builder.QuotePrefix = oracleFieldQuotePrefix;
            builder.QuoteSuffix = oracleFieldQuoteSuffix;

			return ad;
		}


		private string buildSelectStatement(
			string[] sourceColumns,
			string[] destinationColumns, 
			string tableName, 
			DateTime fromTime, 
			DateTime toTime, 
			Type timeType)
		{

			string fieldList = string.Empty;
			int onDateTimeIndex = -1;
			
			// build SQL field list, add field as alias if necessary
			for (int colIndex = 0; colIndex < sourceColumns.Length; colIndex++)
			{
                string fld = this.AddCommandQuotes(destinationColumns[colIndex], oracleFieldQuotePrefix, oracleFieldQuoteSuffix);

				if (String.Compare(destinationColumns[colIndex], sourceColumns[colIndex], false) != 0) //case sensitive compare
                    fld += " AS " + this.AddCommandQuotes(sourceColumns[colIndex], oracleFieldQuotePrefix, oracleFieldQuoteSuffix);
                    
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
			

			string sqlCommand = null;

			// If timeType is neither DateTime nor string, sqlCommand stays null and the adapter
			// gets no command.
			if (timeType == typeof(System.DateTime))
			{
				sqlCommand = string.Format("SELECT {0} FROM {1}", fieldList, tableName);
				// Round-tripping through To_Char drops fractional seconds so the comparison is at
				// whole seconds.
				sqlCommand += string.Format(" WHERE (To_Date(To_Char({0}, 'YYYY-MM-DD HH24:MI:SS'), 'YYYY-MM-DD HH24:MI:SS')", this.AddCommandQuotes(destinationColumns[onDateTimeIndex], oracleFieldQuotePrefix, oracleFieldQuoteSuffix));
				sqlCommand +=string.Format(" BETWEEN To_Date('{0}', 'YYYY-MM-DD HH24:MI:SS')",fromTime.ToString("yyyy-MM-dd HH:mm:ss"));
				sqlCommand +=string.Format(" AND To_Date('{0}', 'YYYY-MM-DD HH24:MI:SS'))",toTime.ToString("yyyy-MM-dd HH:mm:ss"));
			} 
			else if (timeType == typeof(string))
			{
				string sql = "SELECT {0} FROM {1} WHERE ('{2}' <= {4}) AND ({4} <= '{3}')";
			
				// use the destination column name [index] but add a file name alias to the field 
				// it is important to use the destination column name, as it might have been aliased elsewhere
				// [the destination table may be the result of a query/view]
                
				sqlCommand = string.Format(
					sql, fieldList,
					tableName,
					fromTime.ToString(universalDateTimeFormat),
					toTime.ToString(universalDateTimeFormat),
					this.AddCommandQuotes(destinationColumns[onDateTimeIndex], oracleFieldQuotePrefix, oracleFieldQuoteSuffix));
			}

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
