/*
 * Reads rows from a source database over OLE DB and writes chosen cell values as tag values into a
 * historian data source. Execute first loads the task settings through the master connection
 * string, then overwrites the inherited connectionString field with the source connection string,
 * so the settings must be read first. getTagSourceData splits each destination column's configured
 * value into a list of tag names and builds the SELECT from the taskInfo field. It then fills a
 * table and pairs cells with tag names in one of two modes, picked by a registry value. SetTagData
 * sends the resulting parallel name and value arrays in a single WriteTags call.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using Torleren.Historian.Historian;
using Torleren.Historian.HistorianConnector;
using Microsoft.Win32;
using System.Linq;

namespace Torleren.Historian.TaskManager
{
    [Guid("5823F357-CD0E-4c89-9241-5641449B1C91")]
    public class TagDataDownload : Task
    {
        /// <summary>
        /// One entry per destination column; entry i is paired by position with source column i of
        /// the selected table, and its tag list comes from the column's configured value.
        /// </summary>
        internal struct TableColumn
        {
            public string Name;

            public TagDownloadTaskInfo.ColumnType Type;

            /// <summary>
            /// Tag names from splitting the configured value on ';', e.g. "T1;T2" gives
            /// {"T1","T2"}; stays null when that value could not be split.
            /// </summary>
            public string[] Value;

            /// <summary>
            /// Length of Value, or 0 when Value is null, so loops bounded by it skip columns that
            /// have no tag list.
            /// </summary>
            public int RowCount;
        }

        private const string oleDBFieldQuotePrefix = "\"";
        private const string oleDBFieldQuoteSuffix = "\"";
        private int taskID;

        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE that holds the mode switch read in getTagSourceData.
        /// </summary>
        public const string PREFIXREGISTRYSECTION = "SOFTWARE\\Torleren\\Historian\\Task Manager";
        /// <summary>
        /// DWORD value name; nonzero selects row-by-row pairing of tags with rows, while zero
        /// selects the mode that walks the whole tag list on each row.
        /// </summary>
        private const string USEROPTIONKEY = "DownloadTagTaskUserOption";
        private TagDownloadTaskInfo taskInfo;

        /// <summary>
        /// The initial true is replaced by the registry read before either pairing mode runs.
        /// </summary>
        private bool _downloadTagTaskUserOption = true;

        public TagDataDownload(Torleren.TorlerenSCADA.Reports.Interop.ScriptControl scriptControl)
            : base(scriptControl)
        { 
        }

        #region BaseClass overrides


        /// <summary>
        /// Every failure is reported through OnError rather than thrown; the argument checks return
        /// before OnStart, so a rejected call raises OnError without a matching OnStart.
        /// </summary>
        public override void Execute(string connectionString, int taskID)
        {
            int threadID = Thread.CurrentThread.ManagedThreadId;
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
                    new ArgumentException("connectionString can not be empty",
                    "connectionString"));
                return;
            }

            if (taskID <= 0)
            {
                this.OnError(taskID,
                    new ArgumentException("taskID should be greater than zero",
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
                // Must run while connectionString still holds the master connection string,
                // because the next call replaces it.
                taskInfo = new TagDownloadTaskInfo(this.connectionString, this.taskID);

                string[] tagNames = null;
                string[] tagValues = null;

                // From here on, connectionString points at the source database, which
                // getTagSourceData opens.
                setSourceConnectionString(taskInfo.SourceConnectionString);
                getTagSourceData(taskInfo, ref tagNames, ref tagValues);
                // Runs only after all source rows are read and the source connection is closed.
                SetTagData(taskInfo.DestinationDataSourceName, tagNames, tagValues);

                this.OnSuccess(taskID);
            }
            catch (System.Exception ex)
            {
                this.OnError(taskID, ex);
            }
        }
        #endregion


        /// <summary>
        /// tagNames[i] is written with tagValues[i]; getTagSourceData builds both arrays so that
        /// each index stays paired.
        /// </summary>
        protected void SetTagData(string datasource, string[] tagNames, string[] tagValues)
        {
            IHistorian api = Remote.GetHistorian();
            api.WriteTags(datasource, tagNames, tagValues);
        }


        /// <summary>
        /// A string that already contains "Provider=" (case-sensitive match) is kept as is;
        /// otherwise the SQLNCLI11 OLE DB provider is prefixed, since OleDbConnection needs a
        /// provider. A null input throws here, and Execute reports it through OnError.
        /// </summary>
        private void setSourceConnectionString(string sourceConnectionString)
        {
            string cnStr = sourceConnectionString;

            // if not specified, then set native ODBC connection
            if (cnStr.IndexOf("Provider=") == -1)
                cnStr = "Provider=SQLNCLI11;" + cnStr;

            this.connectionString = cnStr;

        }

        /// <summary>
        /// maxRowCount ends as the length of the longest tag list, e.g. lists "A;B" and "C;D;E"
        /// give 3.
        /// </summary>
        private void buildDestinationColumns(TagDownloadTaskInfo taskInfo, out TableColumn[] atDestinationColumns, out int maxRowCount)
        {
            atDestinationColumns = new TableColumn[taskInfo.DestinationColumns.Length];
            maxRowCount = 0;

            for (int i = 0; i < taskInfo.DestinationColumns.Length; i++)
            {
                atDestinationColumns[i].Name = taskInfo.DestinationColumns[i];
                atDestinationColumns[i].Type = taskInfo.DestinationColumnTypes[i];
                atDestinationColumns[i].Value = null;
                atDestinationColumns[i].RowCount = 0;

                string[] strVals;
                try
                {
                    // DestinationColumnTypes and DestinationColumnValues are indexed like
                    // DestinationColumns. A null value makes Split throw; the catch then leaves
                    // Value null and RowCount 0 for this column and moves on.
                    strVals = taskInfo.DestinationColumnValues[i].Split(new char[] { ';' });
                }
                catch
                {
                    continue;
                }

                atDestinationColumns[i].Value = strVals;
                atDestinationColumns[i].RowCount = strVals.Length;
                if (strVals.Length > maxRowCount)
                {
                    maxRowCount = strVals.Length;
                }
            }

        }

        /// <summary>
        /// Reads the taskInfo field, so Execute must set it before this runs.
        /// </summary>
        private string buildSQLStatement()
        {
            string strSQL = "SELECT ";

            //--- Build the SQL select statement for all the columns specified.
            for (int i = 0; i < taskInfo.SourceColumns.Length; i++)
            {
                strSQL += this.AddCommandQuotes(taskInfo.SourceColumns[i],
                    oleDBFieldQuotePrefix,
                    oleDBFieldQuoteSuffix)
                    + ", ";
            }

            //--- Remove the last commas(,)  from SQL
            strSQL = strSQL.Trim().TrimEnd(new char[] { ',' });

            //--- Add table name to the SQL
            strSQL += " FROM " + taskInfo.SourceTableName;

            //--- Add where clause if specified. 
            string strWhereClause = this.evaluateWhereClause();
            if (strWhereClause.Length > 0)
            {
                strSQL += " WHERE " + strWhereClause;
            }

            return strSQL;
        }

        /// <summary>
        /// Names and values are gathered in two ArrayLists that grow together, so each index holds
        /// one pair; the ref arrays are replaced, not filled.
        /// </summary>
        private void getTagSourceData(TagDownloadTaskInfo taskInfo, ref string[] tagNames, ref string[] tagValues)
        {
            //-------------------------------
            // Initialise Return Values
            //-------------------------------
            TableColumn[] atDestinationColumns = null;
            int maxRowCount;
            int sourceColumnCount = 0;
            ArrayList arTagNames = new ArrayList();
            ArrayList arTagValues = new ArrayList();

            //-------------------------------
            // Build Destination Columns
            //-------------------------------
            this.buildDestinationColumns(taskInfo, out atDestinationColumns, out maxRowCount);

            //-------------------------------
            // Get the source SQL statement
            //-------------------------------
            string strSQL = this.buildSQLStatement();

            //-------------------------------
            // retrieve Source Data 
            //-------------------------------
            DataTable sourceData = new DataTable();
            using (OleDbConnection cn = new OleDbConnection(connectionString))
            {
                cn.Open();

                //--- Create Table Adapter 
                using (OleDbDataAdapter ad = new OleDbDataAdapter(strSQL, cn))
                {
                    ad.Fill(sourceData);
                }
            }

            // An empty result counts as a failure, so Execute raises OnError instead of writing
            // nothing.
            if (sourceData.Rows.Count == 0)
            {
                throw new Exception("There is no data in the source table");
            }

            // Caps the row limit so it never exceeds the number of rows actually read.
            if (sourceData.Rows.Count < maxRowCount)
            {
                maxRowCount = sourceData.Rows.Count;
            }

            sourceColumnCount = sourceData.Columns.Count;
            _downloadTagTaskUserOption = ReadDownloadTagTaskUserOption(PREFIXREGISTRYSECTION, USEROPTIONKEY);

            if (!_downloadTagTaskUserOption)
            {
                //---------------------------------------------------
                // Filter out source data for non-empty connections 
                //---------------------------------------------------
                for (int row = 0; row < sourceData.Rows.Count; row++)
                {
                    for (int dc = 0; dc < atDestinationColumns.Length; dc++)
                    {
                        // In this mode every tag in the column's list gets the same row's value,
                        // so the last row read wins for each tag; a column without a value list
                        // has a RowCount of 0 and is skipped.
                        for (int dcrc = 0; dcrc < atDestinationColumns[dc].RowCount; dcrc++)
                        {
                            //------------------------------------
                            // Get destination connection string
                            //------------------------------------
                            string tagName = string.Empty;
                            // A tag name is taken only while the row index is below the list
                            // length, so a column with three tags contributes on rows 0 to 2 only.
                            if (row < atDestinationColumns[dc].RowCount)
                            {
                                tagName = atDestinationColumns[dc].Value[dcrc];  // The name of the tag to write to the datasource
                            }

                            //-----------------------------------------
                            // Skip empty connections in source data 
                            //-----------------------------------------
                            if ((dc < sourceColumnCount) && (tagName != string.Empty))
                            {
                                // The cell is chosen by position: destination column dc reads
                                // source column dc, so both column lists must be in the same
                                // order; destination columns beyond the source column count are
                                // skipped.
                                object tagValue = sourceData.Rows[row][dc];

                                // DBNull cells and empty strings add no entry for that tag; any
                                // other value is sent as its ToString text.
                                if (!tagValue.Equals(DBNull.Value) && !tagValue.Equals(string.Empty))
                                {
                                    arTagNames.Add(tagName);
                                    arTagValues.Add(tagValue.ToString());
                                }

                            }
                        } // for dcrc
                    }

                    // Checked after the row is processed, so with maxRowCount 2, rows 0 to 3 are
                    // visited before the loop stops.
                    if (row > maxRowCount)
                    {
                        break;
                    }
                }
            }
            else
            {
                //---------------------------------------------------
                // Filter out source data for non-empty connections 
                //---------------------------------------------------
                for (int row = 0; row < sourceData.Rows.Count; row++)
                {
                    for (int dc = 0; dc < atDestinationColumns.Length; dc++)
                    {
                        //------------------------------------
                        // Get destination connection string
                        //------------------------------------
                        string tagName = string.Empty;
                        if (row < atDestinationColumns[dc].RowCount)
                        {
                            // Row r of column dc goes to the r-th tag in that column's list: with
                            // list "A;B" and cells 10 and 20 in rows 0 and 1, the result is A=10
                            // and B=20.
                            tagName = atDestinationColumns[dc].Value[row];     // The name of the tag to write to the datasource
                        }

                        //-----------------------------------------
                        // Skip empty connections in destination 
                        //-----------------------------------------
                        if ((dc < sourceColumnCount) && (tagName != string.Empty))
                        {
                            object tagValue = sourceData.Rows[row][dc];

                            if (!tagValue.Equals(DBNull.Value) && !tagValue.Equals(string.Empty))
                            {
                                arTagNames.Add(tagName);
                                arTagValues.Add(tagValue.ToString());
                            }
                        }
                    }

                    // Same limit as in the other mode, tested after the row is processed.
                    if (row > maxRowCount)
                    {
                        break;
                    }
                }
            }

            tagNames = (string[])arTagNames.ToArray(typeof(string));
            tagValues = (string[])arTagValues.ToArray(typeof(string));
        }


        /// <summary>
        /// Returns an empty string when no Where is configured, which makes buildSQLStatement leave
        /// out the WHERE keyword.
        /// </summary>
        private string evaluateWhereClause()
        {
            string strWhereClause = string.Empty;

            if (taskInfo.Where != null && taskInfo.Where.Length > 0)
            {
                strWhereClause = taskInfo.Where.Trim();

                //--- Replace all P2B variables specified in the where clause
                strWhereClause = evaluateP2BVariables(strWhereClause, taskInfo.P2BVariables, taskInfo.ConnectionString);
            }

            return strWhereClause;
        }







        /// <summary>
        /// Sets the _downloadTagTaskUserOption field and also returns it, and gives false whenever
        /// the registry cannot be read or written.
        /// </summary>
        private bool ReadDownloadTagTaskUserOption(string registrySubKey, string valueName)
        {
            //----------------------------------------------------
            // Read value from registry
            //---------------------------------------------------
            try
            {
                // CreateSubKey opens the key or creates it, with write access so that a missing
                // value can be seeded.
                using (RegistryKey optionKey = Registry.LocalMachine.CreateSubKey(registrySubKey, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {

                    if (optionKey != null)
                    {

                        string[] valueNames = optionKey.GetValueNames();

                        // A missing value is created as DWORD 0, so a machine without the setting
                        // gets the mode that walks the whole tag list on each row.
                        if (!valueNames.Contains<string>(valueName))
                        {
                            optionKey.SetValue(valueName, 0, RegistryValueKind.DWord);
                        }

                        object regVal = optionKey.GetValue(valueName);

                        if (regVal == null)
                        {
                            _downloadTagTaskUserOption = false;
                            regVal = 0;
                            optionKey.SetValue(valueName, regVal, RegistryValueKind.DWord);
                        }
                        else
                        {
                            // Convert.ToBoolean on the stored DWORD gives true for any nonzero
                            // number and false for 0.
                            _downloadTagTaskUserOption = Convert.ToBoolean(regVal);
                        }
                    }

                    // optionKey.Close is called after the null check, so a null key throws here and
                    // the catch returns false.
                    optionKey.Close();
                }
            }
            catch (Exception)
            {
                // Any exception, such as lacking permission to create or write the key under
                // HKEY_LOCAL_MACHINE, falls back to false.
                _downloadTagTaskUserOption = false;
            }

            return _downloadTagTaskUserOption;
        }

    }
}
