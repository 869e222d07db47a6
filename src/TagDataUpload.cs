/*
 * Copies historian tag values into a table of another database, as one scheduled task. Execute
 * loads the task's settings through TagUploadTaskInfo, collects tag names from the TagData source
 * columns, reads their values from the historian, and builds an all-string source table whose rows
 * expand the ';'-separated column values. It then opens the destination with OLE DB and fetches an
 * empty table of the destination columns. Rows are copied across by column position with type
 * conversion and inserted through a command builder. Start, success and failure are reported
 * through OnStart, OnSuccess and OnError.
 */
using System;
using System.Collections;
using System.Threading;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using Torleren.Historian.Utilities;

namespace Torleren.Historian.TaskManager
{
  	/// <summary>
	/// TagDataUpload object for handling the uploading of tag data to an off runtime database.
	/// </summary>
    [System.Runtime.InteropServices.Guid("E3E0C427-786E-4e5c-996D-2D3DD0BE1983")]
    public class TagDataUpload : Task
    {
        #region Private Members

        //OLEDB string to be used in quering the database
        private const string oleDBFieldQuotePrefix = "\"";
        /// <summary>
        /// The prefix and suffix are used both in the SELECT column list and on the command
        /// builder, so the generated INSERT quotes column names the same way as the query it
        /// derives from.
        /// </summary>
        private const string oleDBFieldQuoteSuffix = "\"";
        /// <summary>
        /// Stamped with local time once per getSourceTable call and written to the DateTime
        /// predefined column only when the historian read returned no rows.
        /// </summary>
        private DateTime p2BServerReadTime = DateTime.MinValue;

        /// <summary>
        /// Set by Execute after validation; getSourceTable and the loaders use the value passed in,
        /// while this keeps it on the instance.
        /// </summary>
        private int taskID = 0;
        #endregion

        /// <summary>
        /// Public Constructor, outside code must pass the scriptControl object to constructor.
        /// </summary>
        public TagDataUpload(Torleren.TorlerenSCADA.Reports.Interop.ScriptControl scriptControl) : base(scriptControl)
        {
        }

		/// <summary>
		/// Execute method not only executes the task in function, but also raises a event and fires it. 
		/// 
		/// OnStart defined in Task base class.
		/// OnError defined in Task base class.
		/// OnSuccess defined in Task base class.
		/// </summary>
		/// <param name="connectionString">connectionString used to open the connection to the task database.</param>
		/// <param name="taskID">The taskID used to acquire the necessary information from the task database.</param>
		public override void Execute(string connectionString, int taskID)
        {
            int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

            // The thread id is part of the method name, so every trace entry of this run carries
            // it.
            string methodName = "Execute():ThreadID=" + threadId.ToString();

            //parameter validation
            if (connectionString == null)
            {
                // Rejected arguments go to OnError and return before OnStart, so a call that fails
                // validation never raises OnStart or OnSuccess.
                OnError(taskID, new ArgumentNullException("connectionString"));
                return;
            }
            
            if (connectionString == string.Empty)
            {
                OnError(taskID, new ArgumentException("connectionString can not be empty", "connectionString"));
                return;
            }

            // Zero and negative ids are rejected; TagUploadTaskInfo repeats these checks but
            // throws instead.
            if (taskID <= 0)
            {
                OnError(taskID, new ArgumentException("taskID should be greater than zero", "taskID"));
                return;
            }

            // Stored on the instance because the helper methods read connectionString from the
            // field rather than from a parameter.
            this.connectionString = connectionString;
            this.taskID = taskID;

            // From here on, any exception, including those thrown while TagUploadTaskInfo loads
            // its properties, ends in OnError instead of leaving Execute.
            OnStart(taskID);
            try
            {
                tracer.LogEvent(methodName, 0x1, "this.connectionString=" + this.connectionString, TorlerenSCADA.Reports.Tracing.TraceLevelEnum.High);
                 
                // Constructing the info object queries the task database and throws if any
                // required property is absent or empty.
                TagUploadTaskInfo taskInfo = new TagUploadTaskInfo(this.connectionString, this.taskID);               

                // Tag names from every TagData column, concatenated in column order.
                string[] tag_list = getTagList(taskInfo);
                // Offset of local time from UTC at this moment, passed to the historian read.
                TimeSpan utcOffset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                
                tracer.LogEvent(methodName, 0x2, "taskInfo.SourceDataSourceName=" + taskInfo.SourceDataSourceName + "\n"
                +"taskInfo.DestinationConnectionString=" + taskInfo.DestinationConnectionString, TorlerenSCADA.Reports.Tracing.TraceLevelEnum.High);

                // The order matters: getSourceTable runs while connectionString still names the
                // task database, which its Description lookup queries. Only afterwards does
                // setDestinationConnectionString overwrite that field with the destination string
                // the OLE DB connection opens.
                using (DataTable sourceData = GetTagData(taskInfo.SourceDataSourceName, tag_list,utcOffset))
                {
                    using (DataTable sourceTable = getSourceTable(taskInfo, sourceData))
                    {
                        setDestinationConnectionString(taskInfo.DestinationConnectionString);
                        using (OleDbConnection cn = new OleDbConnection(this.connectionString))
                        {
                            cn.Open();
                            using (DataTable destinationTable = new DataTable(taskInfo.DestinationTableName))
                            {
                                using (OleDbDataAdapter ad = getDestinationDataTable(taskInfo, cn))
                                {
                                    // The no-row query gives destinationTable the destination
                                    // column names and types but no rows. Every row transferData
                                    // adds is therefore new, and Update issues INSERTs only.
                                    ad.Fill(destinationTable);
                                    transferData(sourceTable, destinationTable);
                                    saveDestinationData(destinationTable, ad);
                                }
                                destinationTable.Clear();
                            }
                        }
                        sourceTable.Clear();
                    }
                    sourceData.Clear();
                }
                OnSuccess(taskID);
            }
            catch (Exception ex)
            {
                OnError(taskID, ex);
            }
            
        }

        /// <summary>
		/// GetTagData returned the source tag data to the Execute() method.
		/// 
		/// Historian.ReadTags defined in Historian assembly.
		/// </summary>		
        protected DataTable GetTagData(string datasource, string[] tags, TimeSpan utcOffset)
        {
            // A new historian client is fetched on every call.
            Historian.IHistorian histClient = HistorianConnector.Remote.GetHistorian();
            // getSourceTable reads the result by position and name: column 0 as the read time, the
            // TagName column to find a tag, and column 2 as its value.
            return histClient.ReadTags(datasource, tags, utcOffset);
        }

        /// <summary>
        /// Writes into connectionString, the field Execute stored the task database string in, so
        /// after this call the instance no longer holds that string. The 'Provider=' search is
        /// case-sensitive. Without it, for example, 'Data Source=srv;' becomes
        /// 'Provider=SQLNCLI11;Data Source=srv;'.
        /// </summary>
        private void setDestinationConnectionString(string destinationConnectionString)
        {
            string connectionStr = destinationConnectionString;
            //check whether driver specifier has been specified correctly and if not then set a default
            if (connectionStr.IndexOf("Provider=") == -1)
            {
                connectionStr = "Provider=SQLNCLI11;" + connectionStr;
            }
            connectionString = connectionStr;
        }

        /// <summary>
        /// Each TagData column value holds ';'-separated tag names, for example 'A;B' and 'C' give
        /// A, B, C. Duplicates and empty names from stray separators are kept. A column whose value
        /// is null, or missing from SourceColumnValues, is skipped because the exception from that
        /// access is swallowed.
        /// </summary>
        private string[] getTagList(TagUploadTaskInfo taskInfo)
        {
            //need the tag names from taskInfo.SourceColumnValues of the tag data columns
            ArrayList tags = new ArrayList();
            string[] tmp = null;
            for (int i = 0; i < taskInfo.SourceColumns.Length; i++)
            {
                if (taskInfo.SourceColumnTypes[i] == TagUploadTaskInfo.ColumnType.TagData)
                {
                    try
                    {
                        tmp = taskInfo.SourceColumnValues[i].Split(';');
                    }
                    catch
                    {
                        continue;
                    }
                    tags.AddRange(tmp);
                }
            }
            tmp = (string[])tags.ToArray(typeof(string));
            tags.Clear();
            return tmp;
        }

        #region  Table Management
        // Contains a resultant column structure, for structuring a result to append and column values

        internal struct TableColumn
        {
            /// <summary>
            /// One entry per source column: its name, type, the ';'-split tokens of its value, and
            /// the token count, which stays 0 when the value could not be split.
            /// </summary>
            public string Name;
            public TagUploadTaskInfo.ColumnType Type;
            public string[] Value;
            public int RowCount;
        }

        /// <summary>
        /// This method initializes an empty dataTable with one string column per source column
        /// and splits the values of each source column.
        /// </summary>
        private DataTable initialiseSourceTable(TagUploadTaskInfo taskInfo, out TableColumn[] atSourceColumns, out int maxRowCount)
        {
            // Every column is string-typed; values are converted only when copied into the
            // destination. maxRowCount is the longest token list, for example values 'A;B;C' and
            // 'X' give 3.
            DataTable sourceTable = new DataTable();
            string[] tokens;
            atSourceColumns = new TableColumn[taskInfo.SourceColumns.Length];
            maxRowCount = 0;
            for (int i = 0; i < taskInfo.SourceColumns.Length; i++)
            {
                sourceTable.Columns.Add(taskInfo.SourceColumns[i], typeof(string));
                atSourceColumns[i].Name = taskInfo.SourceColumns[i];
                atSourceColumns[i].Type = taskInfo.SourceColumnTypes[i];
                atSourceColumns[i].Value = null;
                atSourceColumns[i].RowCount = 0;
                // A null or absent value leaves Value null and RowCount 0, and that column does
                // not affect maxRowCount.
                try
                {
                    tokens = taskInfo.SourceColumnValues[i].Split(';');
                }
                catch
                {
                    continue;
                }
                atSourceColumns[i].Value = tokens;
                atSourceColumns[i].RowCount = tokens.Length;
                if (tokens.Length > maxRowCount)
                    maxRowCount = tokens.Length;
            }
            return sourceTable;
        }

        /// <summary>
        /// This method extrapolates a string result (from the retreaved tag data scalars), 
        /// into the final result format, populating any "constant" or "Predefined" columns in the process
        /// </summary>
        private DataTable getSourceTable(TagUploadTaskInfo taskInfo, DataTable sourceData)
        {
            TableColumn[] atSourceColumns = null;
            int maxRowCount;
            bool fixedRow = false;
            DataTable sourceTable = initialiseSourceTable(taskInfo, out atSourceColumns, out maxRowCount);
            //assign a server read time
            p2BServerReadTime = DateTime.Now;
            string tagValue = string.Empty;
            // One output row per token index up to maxRowCount; if every column's value was null,
            // no rows are produced.
            for (int i = 0; i < maxRowCount; i++)
            {
                DataRow dataRow = sourceTable.NewRow();
                for (int j = 0; j < taskInfo.SourceColumns.Length; j++)
                {
                    fixedRow = false;
                    // A column with fewer tokens than the current row index is treated as fixed
                    // and reuses its first token. For example, beside a TagData column 'A;B;C', a
                    // one-token Expression column is evaluated with that token on all three rows.
                    if (i < atSourceColumns[j].RowCount)
                    {
                        tagValue = atSourceColumns[j].Value[i];
                    }
                    else
                    {
                        fixedRow = true;
                        if (atSourceColumns[j].RowCount > 0)
                            tagValue = atSourceColumns[j].Value[0];
                        else
                            tagValue = null;
                    }
                    switch (atSourceColumns[j].Type)
                    {
                        // Field columns are never filled here and stay DBNull.
                        case TagUploadTaskInfo.ColumnType.Field:
                            break;
                        // Constant columns are evaluated only for row 0; later rows leave the cell
                        // DBNull.
                        case TagUploadTaskInfo.ColumnType.Constant:
                            if (i != 0) break;
                            dataRow[j] = EvaluateVBScript(tagValue);
                            break;
                        // Expression columns are evaluated on every row, with the row's own token
                        // or the reused first token.
                        case TagUploadTaskInfo.ColumnType.Expression:
                            dataRow[j] = EvaluateVBScript(tagValue);
                            break;
                        case TagUploadTaskInfo.ColumnType.TagData:
                            // Past its token list, a TagData cell is left unassigned when the
                            // column has exactly one token and set to DBNull otherwise; in both
                            // cases no lookup is made.
                            if (fixedRow)
                            {
                                if (atSourceColumns[j].RowCount == 1)
                                    break; //cap value
                                dataRow[j] = DBNull.Value;
                                break;
                            }
                            if (tagValue.Equals(string.Empty))
                            {
                                dataRow[j] = DBNull.Value;
                                break;
                            }
                            // Single quotes are doubled so the tag name forms a valid DataTable
                            // filter literal, for example A'1 becomes 'A''1'. The first matching
                            // historian row supplies column 2; with no match the cell stays
                            // DBNull.
                            DataRow[] rows = sourceData.Select("TagName = '" + tagValue.Replace("'", "''") + "'");
                            if (rows.Length > 0)
                                dataRow[j] = rows[0][2];
                            break;
                        case TagUploadTaskInfo.ColumnType.Predefined:
                            switch (tagValue)
                            {
                                case "DateTime":
                                    // Every row gets the read time of the historian's first row;
                                    // p2BServerReadTime is used only when the read returned no
                                    // rows.
                                    if (sourceData.Rows.Count == 0)
                                    {
                                        dataRow[j] = this.p2BServerReadTime;
                                        break;
                                    }
                                    dataRow[j] = sourceData.Rows[0][0];
                                    break;
                                case "Tag":
                                    //get the first fixed tag name on the task definition.
                                    for (int x = 0; x < taskInfo.SourceColumns.Length; x++)
                                    {
                                        if (atSourceColumns[x].Type != TagUploadTaskInfo.ColumnType.TagData)
                                            continue;
                                        if (i >= atSourceColumns[x].RowCount)
                                            continue;
                                        tagValue = atSourceColumns[x].Value[i];
                                        break;
                                    }
                                    dataRow[j] = tagValue;
                                    break;
                                case "Description":
                                    // Finds the same tag as the Tag case and opens a new
                                    // connection for each row to look up its description. If no
                                    // TagData column has a token, or the query returns no row, the
                                    // literal 'Description' is written.
                                    for (int x = 0; x < taskInfo.SourceColumns.Length; x++)
                                    {
                                        if (atSourceColumns[x].Type != TagUploadTaskInfo.ColumnType.TagData)
                                            continue;
                                        if (i >= atSourceColumns[x].RowCount)
                                            continue;
                                        //go query the source database for the desc of the tag
                                        using (SqlConnection connection = new SqlConnection(ConnectionString.RemoveProvider(connectionString)))
                                        {
                                            connection.Open();
                                            using (SqlCommand sqlCommand = new SqlCommand("Select Description from vw_Attributes where DataFormatID = 1 and DataSourceID = @dataSourceID and Name = @name", connection))
                                            {
                                                sqlCommand.Parameters.AddWithValue("@dataSourceID", taskInfo.SourceDataSourceID);
                                                sqlCommand.Parameters.AddWithValue("@name", atSourceColumns[x].Value[i]);
                                                using (SqlDataAdapter sqlData = new SqlDataAdapter(sqlCommand))
                                                {
                                                    DataTable dataTable = new DataTable();
                                                    sqlData.Fill(dataTable);
                                                    if (dataTable.Rows.Count > 0)
                                                        tagValue = dataTable.Rows[0][0].ToString();
                                                }
                                            }
                                        }
                                        break;
                                    }
                                    dataRow[j] = tagValue;
                                    break;
                                // Any other predefined name is written as literal text.
                                default:
                                    dataRow[j] = tagValue;
                                    break;
                            }//switch (tagValue) //predefined
                            break;

                    } //switch (atSourceColumns[j].Type)
                }
                sourceTable.Rows.Add(dataRow);
            }
            return sourceTable;
        }


        #endregion Table Management
        
        /// <summary>
        /// This method accepts a connection and a taskinfo to return a data adapter selecting the
        /// destination columns of the destination table. The query returns no rows, so filling
        /// a table with it only yields the destination structure.
        /// </summary>
        private OleDbDataAdapter getDestinationDataTable(TagUploadTaskInfo taskInfo, OleDbConnection cn)
        {
            string command = "SELECT ";
            int i;
            for (i = 0; i < taskInfo.DestinationColumns.Length; i++)
            {
                command += AddCommandQuotes(taskInfo.DestinationColumns[i], oleDBFieldQuotePrefix, oleDBFieldQuoteSuffix) + ", ";
            }
            // Trim drops the trailing space and TrimEnd the trailing comma left by the loop. For
            // columns A, B and table T, the result is SELECT with both columns quoted, then FROM T
            // WHERE 1 = -1; the table name itself is not quoted.
            command = command.Trim().TrimEnd(',');
            command += " FROM " + taskInfo.DestinationTableName;
            command += " WHERE 1 = -1";  // Returns nothing from destination
            // OleDbCommandBuilder in saveDestinationData derives its INSERT from this adapter's
            // SelectCommand, so this column list fixes which columns are inserted.
            return new OleDbDataAdapter(command, cn);
        }

        /// <summary>
        /// Alows for checking and type conversions
        /// </summary>		
        private object convertToType(Type type, string tagValue)
        {
            // Returns DBNull for null or blank input. Otherwise it returns the integer part as
            // text for integer types, a bool for bool, reformatted text for DateTime, and the
            // input unchanged for any other type.
            object result = tagValue;
            
            //Decimal separator for current threads culture.
            char decimalSep = Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator.ToCharArray()[0];

            if (tagValue == null)
            {
                result = DBNull.Value;
            }
            else if (tagValue.Trim().Equals(string.Empty))
            {
                result = DBNull.Value;
            }
            else
            {
                if ( (type.Equals(typeof(short))) || (type.Equals(typeof(int))) || (type.Equals(typeof(long))) || (type.Equals(typeof(byte))) )
                {
                	// Only the first character of the culture's decimal separator is used. Text
                	// before it is kept without rounding, for example '12.7' becomes '12' under a
                	// '.' culture.
                	string[] str= tagValue.PadLeft(1,'0').Split(decimalSep);
                    result = str[0];
                }
                else if (type.Equals(typeof(bool)))
                {
                	string[] str= tagValue.Split(decimalSep);
	                // '0' and '0.5' give false; any other integer part, including non-numeric
	                // text, gives true.
	                result = (str[0].Trim().Equals("0") ? false : true);
                }
                else if (type.Equals(typeof(DateTime)))
                {
	                // Parsed with the current culture, so unparsable text throws FormatException
	                // and the task ends through Execute's catch.
	                result = DateTime.Parse(tagValue).ToString("yyyy-MM-dd HH:mm:ss.fff");
                }
            }

            return result;
        }

        /// <summary>
        /// The builder attaches itself to the adapter and supplies the INSERT that Update runs for
        /// each added row. Its quote strings match those used in the SELECT.
        /// </summary>
        private void saveDestinationData(DataTable dataTable, OleDbDataAdapter ad)
        {
            OleDbCommandBuilder ocb = new OleDbCommandBuilder(ad);
            ocb.QuotePrefix = oleDBFieldQuotePrefix;
            ocb.QuoteSuffix = oleDBFieldQuoteSuffix;

            ad.Update(dataTable);
        }

        /// <summary>
        /// Maps columns by position, not by name: source column y goes to destination column y. The
        /// order of the source columns must therefore match the destination columns, and more
        /// source than destination columns throws. Each non-null value is turned into text and
        /// converted for the destination column's type.
        /// </summary>
        private void transferData(DataTable sourceData, DataTable destinationData)
        {
            // do the data transfer
            string stValue;
            foreach (DataRow row in sourceData.Rows)
            {
                DataRow newRow = destinationData.NewRow();
                for (int y = 0; y < sourceData.Columns.Count; y++)
                {
                    stValue = null;
                    if (!row.IsNull(y))
                        stValue = row[y].ToString();
                    newRow[y] = convertToType(destinationData.Columns[y].DataType, stValue);
                }
                destinationData.Rows.Add(newRow);
            }
        }
    }
}
