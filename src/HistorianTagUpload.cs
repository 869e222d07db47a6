/*
 * Uploads historian samples for a configured list of tags into a table in a SQL Server database
 * reached over OLE DB. Execute checks its arguments, loads the task settings into a
 * HistorianTagUploadTaskInfo, and evaluates the start, end and sample-period expressions. It then
 * builds an empty destination table whose columns come from a schema-only SELECT. For each
 * "datasource.tag" entry it reads raw or interpolated samples and maps them into new destination
 * rows by column position, and after the last tag it inserts every row with one adapter Update.
 * The outcome is reported through OnStart, OnSuccess and OnError, and an exception before that
 * Update means no rows are written.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Data.SqlClient;

using Torleren.Historian.Utilities;
using Torleren.Historian.ServiceCore;
using Torleren.Historian.ServiceCore.Common;
using Torleren.Historian.ServiceCore.DataStore;

using Torleren.TorlerenSCADA.Reports.Interop;
using Torleren.TorlerenSCADA.Reports.Tracing;

using System.Runtime.InteropServices;

#endregion

namespace Torleren.Historian.TaskManager
{
    [Guid("2F8AC8FC-EBBF-4de4-86C0-A78512FFF0ED")]
	public class HistorianTagUpload : Task
	{
		#region Privates Consts

        /// <summary>
        /// The same double quote is used to quote column names in the schema SELECT and by the
        /// command builder, so the generated INSERT quotes identifiers the same way.
        /// </summary>
        private const string oleDBFieldQuotePrefix = "\"";
        private const string oleDBFieldQuoteSuffix = "\"";
		#endregion

		#region Private Members
		private int taskID;
		/// <summary>
		/// Set by each Execute. createConnection and getDestinationDataAdaptor read it, so they
		/// only work after it is assigned.
		/// </summary>
		private HistorianTagUploadTaskInfo taskInfo;
		#endregion

		#region Constructors
		public HistorianTagUpload(ScriptControl scriptControl) : base(scriptControl)
		{
		}
		#endregion

		#region Public Methods

		public override void Execute(string connectionString, int taskID)
		{
			int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string methodName = "Execute():ThreadID=" + threadID.ToString();

			#region Checking Input

			// Argument failures are reported through OnError and return before OnStart, so no
			// start is signalled for them.
			if (connectionString == null)
			{
				OnError(taskID,new ArgumentNullException("connectionString"));
				return;
			}
			if (connectionString == string.Empty)
			{
				OnError(taskID,new ArgumentException("connectionString can not be empty", "connectionString"));
				return;
			}
			if (taskID <= 0)
			{
				OnError(taskID,new ArgumentException("taskID should be greater than zero", "taskID"));
				return;
			}

			#endregion
			
			// The provider-stripped string is what getSourceTable's data store and the task info
			// below both receive.
			this.connectionString = ConnectionString.RemoveProvider(connectionString);
			this.taskID = taskID;

			OnStart(taskID);

			try
			{
                // The constructor queries and validates the task settings and throws on anything
                // missing, and that exception reaches the catch below.
                taskInfo = new HistorianTagUploadTaskInfo(this.connectionString, this.taskID);

                //1. Read attribute information
                string[] timeTagList = getTagList(taskInfo);

                //2. Get the start and end time filters and sampling period
                DateTime startTime = (DateTime)EvaluateExpression(taskInfo.StartDateTime, taskInfo.ConnectionString);
                // The expression results are unboxed as DateTime, so any other result type throws
                // InvalidCastException.
                DateTime endTime = (DateTime)EvaluateExpression(taskInfo.EndDateTime, taskInfo.ConnectionString);
                // Converts seconds to ticks: 60 gives 600,000,000 ticks. A result of 0 makes
                // getSourceTable read raw samples instead of interpolated ones.
                long samplingInterval = (long)(EvaluateDurationString(taskInfo.SamplePeriod, taskInfo.ConnectionString) * TimeSpan.TicksPerSecond);

                #region Open a connection to Destination Data source
                using (OleDbConnection destinationConnection = createConnection())
                {
                    destinationConnection.Open();

                    #region Create a destination table to hold destination data
                    using (DataTable destinationTable = new DataTable(this.taskInfo.DestinationTableName))
                    {
                        using (OleDbDataAdapter destinationAdapter = getDestinationDataAdaptor(destinationConnection))
                        {
                            // The adapter's query never matches a row, so Fill only creates the
                            // columns, in DestinationColumns order.
                            destinationAdapter.Fill(destinationTable);

                            DataTable sourceData = null;
                            string[] source;
                            short type = 0;

                            #region Iterate through all Time Tags
                            foreach (string timeTagID in timeTagList)
                            {
                                // Only the first dot separates data source from tag:
                                // "DS1.Tank.Level" gives "DS1" and "Tank.Level".
                                source = timeTagID.Split(new char[] { '.' }, 2);

                                // An entry without a dot, or with an empty side, stops the whole
                                // task, and rows gathered for earlier tags are dropped because
                                // saving happens after the loop.
                                if (source.Length != 2 || source[0] == null || source[1] == null || source[0] == string.Empty || source[1] == string.Empty)
                                {
                                    throw new InvalidOperationException("'vw_LinkedAttributes' table, 'Source field' contains incorrect data or data format.");
                                }

                                #region Get source datatable that holds data from source data source for the current time tag
                                type = 0;
                                // The window is passed in UTC. type is reset to 0 and then set to
                                // the tag's data type by getSourceTable.
                                using (sourceData = getSourceTable(source[0], source[1], startTime.ToUniversalTime(),
                                    endTime.ToUniversalTime(), samplingInterval, ref type))
                                {
                                    #region Write data into destination table
                                    transferData(taskInfo, timeTagID, sourceData, destinationTable, type);
                                    #endregion

                                    sourceData.Clear();
                                }
                                #endregion
                            }
                            #endregion

                            #region Write destination information into destination data source
                            // One Update covers all tags, so a failure on any tag before this
                            // point leaves the destination untouched.
                            saveDestinationData(destinationTable, destinationAdapter);
                            #endregion
                        }

                        destinationTable.Clear();
                    }
                    #endregion
                }
                #endregion

				// Success is only reported after the rows have been written.
				OnSuccess(taskID);
			}
			catch (Exception ex)
			{
				OnError(taskID, ex);
			}
		}

		#endregion


		#region Private Methods

        /// <summary>
        /// Looks up the tag's data type, reads its samples for the window, and renames the columns
        /// so transferData can find them by name.
        /// </summary>
        private DataTable getSourceTable(string datasourceName, string tagName, DateTime fromTime, 
            DateTime toTime, long samplePeriod, ref short type)
        {
            DataTable table = null;

            #region Create Data Store of Source Data Source
            // A read-only data store is opened for each tag and disposed once its table has been
            // read.
            using (SQLDataStore dataStore = Utilities.Historian.CreateDataStore(this.connectionString, System.IO.FileAccess.Read))
            {
                #region Get tag data type
                using (DataSet ds = executeSQLWithResult("EXEC GetTagByNameByDatasource @tagName, @datasourceName", dataStore,
                    new SqlParameter("@tagName", tagName), new SqlParameter("@datasourceName", datasourceName)))
                {
                    // Takes the first row only, so a tag that the data source does not know
                    // returns no row and the index throws, failing the task. The unboxing cast
                    // needs DataTypeID to be stored as a short.
                    type = (short)ds.Tables[0].Rows[0]["DataTypeID"];
                    ds.Clear();
                }
                #endregion

                #region Get data based on sampling period and tag data type
                // Digital (2) and string (3) tags are read raw, and so is any tag when
                // samplePeriod is 0. Numeric tags with a period are interpolated at that interval.
                if (type == (short)HistorianDataTypes.Digital || type == (short)HistorianDataTypes.String || samplePeriod == 0)
                {
                    #region Get raw data
                    table = dataStore.ReadRawTable(datasourceName, tagName, fromTime, toTime, typeof(VariableSample));
                    #endregion
                }
                else
                {
                    #region Get interpolated data
                    table = dataStore.ReadInterpolatedTable(datasourceName, tagName, fromTime, toTime, samplePeriod, typeof(VariableSample));
                    #endregion
                }
                #endregion

                #region Setting column names
                // Drops the first column and renames the next three, so the table must have at
                // least four columns. transferData looks up TimeStamp and Value by these names.
                table.Columns.RemoveAt(0);
                table.Columns[0].ColumnName = "TimeStamp";
                table.Columns[1].ColumnName = "Value";
                table.Columns[2].ColumnName = "QualityFlags";
                #endregion
            }
            #endregion

            return table;
        }

        /// <summary>
        /// Runs a parameterised text command on a connection from the data store and returns every
        /// result set, and the caller disposes the DataSet.
        /// </summary>
        private DataSet executeSQLWithResult(String sql, SQLDataStore datastore, params SqlParameter[] parameters)
        {
            DataSet ds = new DataSet();

            #region Create SQL connection
            using (SqlConnection connection = datastore.CreateSqlConnection())
            {
                connection.ConnectionString = DataAccess.RemoveProvider(connection.ConnectionString);
                connection.Open();

                using (SqlCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = sql;
                    // When a caller supplies no parameters the params array is empty, and this
                    // check covers an explicit null.
                    if (parameters != null)
                    {
                        cmd.Parameters.AddRange(parameters);
                    }

                    using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(ds);
                    }
                }
            }
            #endregion

            return ds;
        }

        private OleDbConnection createConnection()
        {
            #region Create a destination data source connection. As the destination data source is of type SQL Server
            OleDbConnection destination = null;
            string destinationConnectionString = taskInfo.DestinationConnectionString;

            // DestinationConnectionString has already been through RemoveProvider when loaded, so
            // this prefix is normally added. IndexOf is case-sensitive, so "provider=" does not
            // count as present.
            if (destinationConnectionString.IndexOf("Provider=") == -1)
            {
                destinationConnectionString = "Provider=SQLNCLI11;" + destinationConnectionString;
            }

            destination = new OleDbConnection(destinationConnectionString);
            #endregion

            return destination;
        }

        private string[] getTagList(HistorianTagUploadTaskInfo taskInfo)
        {
            #region Load tag list
            ArrayList linkedAttributes = new ArrayList();

            using (DataTable tagTable = taskInfo.GetTagSource())
            {
                for (int i = 0; i < tagTable.Rows.Count; i++)
                {
                    string source = (string)tagTable.Rows[i]["Source"];
                    linkedAttributes.Add(source);
                }
                tagTable.Clear();
            }

            return (string[])linkedAttributes.ToArray(typeof(string));
            #endregion
        }

        private OleDbDataAdapter getDestinationDataAdaptor(OleDbConnection cn)
        {
            #region Create a Select Command for the destination table and create a data adaptor using the Select Command
            //Get destination column information
            string commandText = "SELECT ";
            int i = 0;

            for (i = 0; i < taskInfo.DestinationColumns.Length; i++)
            {
                commandText = commandText + AddCommandQuotes(taskInfo.DestinationColumns[i], oleDBFieldQuotePrefix, oleDBFieldQuoteSuffix) + ", ";
            }

            // The loop leaves a trailing ", ". Trim drops the space and TrimEnd the comma, so two
            // columns end as "SELECT a, b".
            commandText = commandText.Trim().TrimEnd(new char[] { ',' });
            // The table name is appended as stored, without quoting.
            commandText = commandText + " FROM " + taskInfo.DestinationTableName;

            // Never true, so the query returns only the column layout. The command builder later
            // derives the INSERT from this SELECT.
            commandText += " WHERE 1 = -1";
            OleDbDataAdapter destinationDataAdapter = new OleDbDataAdapter(commandText, cn);
            #endregion

            return destinationDataAdapter;
        }

        private void saveDestinationData(DataTable dataTable, OleDbDataAdapter ad)
        {
            using (OleDbCommandBuilder destinationCommands = new OleDbCommandBuilder(ad))
            {
                destinationCommands.QuotePrefix = oleDBFieldQuotePrefix;
                destinationCommands.QuoteSuffix = oleDBFieldQuoteSuffix;

                // Inserts every row added to the table since the schema-only Fill.
                ad.Update(dataTable);
            }
        }

        /// <summary>
        /// Appends one destination row per sample and fills column x from the field named by
        /// SourceColumns[x]. SourceColumns therefore needs at least as many entries as the
        /// destination has columns.
        /// </summary>
        private void transferData(HistorianTagUploadTaskInfo taskInfo, string name, DataTable sourceData, DataTable destinationData, short type)
        {
            foreach (DataRow sourceDataRow in sourceData.Rows)
            {
                #region Copy data from fetched from source into destination data source
                DataRow destinationRow = destinationData.NewRow();

                for (int x = 0; x < destinationData.Columns.Count; x++)
                {
                    // Names are compared exactly, including case.
                    if (taskInfo.SourceColumns[x] == "Name")
                    {
                        // "Name" receives the whole entry, e.g. "DS1.Tank.Level", not just the tag
                        // part.
                        destinationRow[x] = name;
                    }
                    else if (taskInfo.SourceColumns[x] == "Type")
                    {
                        destinationRow[x] = type;
                    }
                    else if (taskInfo.SourceColumns[x] == "TimeStamp")
                    {
                        // TimeStamp holds ticks as a long. The text has millisecond precision and
                        // no zone marker, although the samples were requested in UTC.
                        DateTime dt = new DateTime((long)sourceDataRow[taskInfo.SourceColumns[x]]);
                        string strDate = dt.ToString("yyyy-MM-dd HH:mm:ss.fff");
                        destinationRow[x] = strDate;
                    }
                    else if (taskInfo.SourceColumns[x] == "Value" && sourceDataRow["Value"].GetType() == typeof(Boolean))
                    {
                        // Boolean values are stored as 0 or 1.
                        destinationRow[x] = Convert.ToInt16(sourceDataRow[taskInfo.SourceColumns[x]]);
                    }
                    else 
                    {
                        // Any other name must be a column of the sample table, such as
                        // QualityFlags, or the indexer throws.
                        destinationRow[x] = sourceDataRow[taskInfo.SourceColumns[x]];
                    }
                }

                destinationData.Rows.Add(destinationRow);
            }
            #endregion
        }
        #endregion

        #region Privates Types
        /// <summary>
        /// These values are compared with DataTypeID from GetTagByNameByDatasource.
        /// </summary>
        private enum HistorianDataTypes : int
        {
            Numeric = 1,
            Digital = 2,
            String = 3
        }
		#endregion
	}
}
