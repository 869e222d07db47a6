/*
 * Loads and holds the settings of one tag download task. The constructor validates its arguments,
 * then reads every property row of the task from the task database view; each row's Name selects
 * which field its Value, or a joined column, fills. Pipe-separated lists become arrays, and column
 * types are parsed from integers. Names matching Task.P2BVariableRegex go into a case-insensitive
 * variable table. checkAllPropertiesSet then raises one exception naming every required property
 * that is absent or empty, and the static ParseConnectionString extracts one value from a
 * connection string.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using Torleren.Historian.Utilities;
using Torleren.Historian.TaskManager;
using Torleren.TorlerenSCADA.Reports.Tracing;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Summary description for TagDownloadTaskInfo.
	/// </summary>
	public class TagDownloadTaskInfo
	{
		string connectionString;
		int taskID;

        string sourceConnectionString;
        string sourceTableName;
		string[] sourceColumns;
		/// <summary>
		/// Parallel to sourceColumns by index; their lengths are never compared.
		/// </summary>
		ColumnType[] sourceColumnTypes;

		/// <summary>
		/// Optional: filled only when a Where row exists, and not checked by checkAllPropertiesSet.
		/// </summary>
		string where;
		
		/// <summary>
		/// destColumns, destColumnTypes and destColumnValues come from separate property rows and
		/// are not checked to have equal lengths.
		/// </summary>
		string[] destColumns;
		ColumnType[] destColumnTypes;
        string[] destColumnValues;

        string destDataSourceName;

		/// <summary>
		/// Keys compare without regard to case, so two variable names differing only in case
		/// collide and Add throws ArgumentException.
		/// </summary>
		Hashtable p2bVariables = CollectionsUtil.CreateCaseInsensitiveHashtable();
		
		string taskName;

		Tracer tracer;

        #region Public Methods

        /// <summary>
        /// Class constructor. Creates a new instance of TagDownloadTaskInfo with the supplied connection string and task ID
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="taskID"></param>
        public TagDownloadTaskInfo( string connectionString, int taskID )
        {
            tracer = new Tracer(GetType());

            // Checked before any database access; bad input throws without touching the task
            // database.
            if ( connectionString == null )
                throw new InvalidOperationException( "ConnectionString has not been set." );

            if( connectionString == String.Empty )
                throw new InvalidOperationException( "ConnectionString is invalid." );

            if( taskID <= 0 )
                throw new InvalidOperationException( "Invalid task ID." );
            
            this.connectionString = connectionString;
            this.taskID = taskID;
            // Loading runs inside the constructor, so the object is either fully loaded or the
            // constructor throws.
            loadProperties();
        }

        #endregion

        public string ConnectionString
        {
            get{ return connectionString; }
        }

        public string SourceConnectionString
        {
            get{ return sourceConnectionString; }
        }

        public int TaskID
        {
            get{ return taskID; }
        }

        public string SourceTableName
        {
            get{ return sourceTableName; }
        }

        public string[] SourceColumns
        {
            get{ return sourceColumns; }
        }

        public ColumnType[] SourceColumnTypes
        {
            get{ return sourceColumnTypes; }
        }

        public string Where
        {
            get{ return where; }
        }

        public string DestinationDataSourceName
		{
			get{ return destDataSourceName; }
		}

        public string[] DestinationColumns
        {
            get{ return destColumns; }
        }

        public ColumnType[] DestinationColumnTypes
        {
            get{ return destColumnTypes; }
        }

        public string[] DestinationColumnValues
        {
            get { return destColumnValues; }
        }

        /// <summary>
        /// Returns the live table, so changes made by a caller are seen by this instance.
        /// </summary>
        public Hashtable P2BVariables
        {
            get{ return p2bVariables; }
        }

        public string TaskName
		{
			get {return taskName; }
		}

		#region Internal Methods

        private void loadProperties()
        {
            int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            string methodName = "loadProperties():ThreadID=" + threadId.ToString();
            string sqlCmd;

            using (DataTable dataTable = new DataTable())
            {
                using( System.Data.SqlClient.SqlConnection connection = new SqlConnection() )
                {
                    connection.ConnectionString = DataAccess.RemoveProvider(connectionString);
                    // taskID is an int, so only its digits enter the SQL text.
                    sqlCmd = "SELECT * FROM vw_TagDownloadTasks WHERE TaskID = " + taskID;
                    
                    try
                    {                    
                        connection.Open();
                    }
                    catch (Exception)
                    {
                        // Any failure to open, whatever its cause, becomes this ArgumentException
                        // without the original exception attached.
                        throw new ArgumentException("Invalid connection string");
                    }

                    using (SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCmd, connection))
                    {
                        dataAdapter.Fill(dataTable);
                    }    

                }

                // No data returned for this Task ID. Terminate the load process
                if (dataTable.Rows.Count == 0)
                    throw new InvalidOperationException(String.Format("Task properties not found for task ID: {0}", taskID));

                // TaskName is taken from the first row; the cast throws if that column holds
                // DBNull.
                taskName = (string)dataTable.Rows[0]["TaskName"];

                // Each row is one Name/Value property. A repeated name overwrites the earlier
                // field, except for variables, where Add throws on a duplicate key.
                foreach (DataRow row in dataTable.Rows)
                {
                    string value = row["Value"].ToString();
                    string name = row["Name"].ToString();
                    string[] tokens = null;

                    switch (name)
                    {
                        case "SourceDataSourceID" :
                            // For this property the stored Value is ignored; the joined
                            // ConnectionString column, passed through
                            // ConnectionString.RemoveProvider, is used instead.
                            value = Utilities.ConnectionString.RemoveProvider(row["ConnectionString"].ToString());
                            assertPropertyValue(name, value);
                            sourceConnectionString = value;
                            break;
                        case "SourceTableID" :
                            value = row["SourceTableName"].ToString();
                            assertPropertyValue(name, value);
                            sourceTableName = value; 
                            break;
                        case "SourceColumns" :
                            assertPropertyValue(name, value);
                            sourceColumns = value.Split('|');
                            break;
                        case "SourceColumnTypes" :
                            assertPropertyValue(name, value);
                            // For example '1|4|5' gives TagData, Predefined, Field. A non-numeric
                            // token throws FormatException out of the constructor, and numbers
                            // outside the enum are cast without a check.
                            tokens = value.Split('|');                            
                            sourceColumnTypes = new ColumnType[tokens.Length];
                            for (int i = 0; i < sourceColumnTypes.Length; i++)
                                sourceColumnTypes[i] = (ColumnType)Int32.Parse(tokens[i]);
                            break;
                        case "Where" :
                            where = value;
                            break;
                        case "DestinationDataSourceID" :
                            value = row["DataSourceName"].ToString();
                            assertPropertyValue(name, value);
                            destDataSourceName = value;
                            break;
                        case "DestinationColumns" :
                            assertPropertyValue(name, value);
                            destColumns = value.Split('|');
                            break;
                        case "DestinationColumnTypes" :
                            assertPropertyValue(name, value);
                            tokens = value.Split('|');
                            destColumnTypes = new ColumnType[tokens.Length];
                            for (int i = 0; i < destColumnTypes.Length; i++)
                                destColumnTypes[i] = (ColumnType)Int32.Parse(tokens[i]);
                            break;
                        case "DestinationColumnValues" :
                            assertPropertyValue(name, value);
                            destColumnValues = value.Split('|');
                            break;
                        // Listed so that it is not logged as unknown; its value is not used.
                        case "DestinationTableID" :
                            break;
                        default :
                            // For a matching name, the regex's 'key' group, not the full name,
                            // becomes the variable key. Names that do not match are only logged at
                            // Medium level.
                            if(Task.P2BVariableRegex.IsMatch(name))
                            {
                                tracer.LogEvent(methodName, 0x1, "name=" + name + ", matched.", TraceLevelEnum.High);
                                string P2BVariableKey = Task.P2BVariableRegex.Match(name).Groups["key"].Value;
                                p2bVariables.Add(P2BVariableKey, value);
                                tracer.LogEvent(methodName, 0x2, "(" + value + ") added to p2bVariables. key=" + P2BVariableKey 
                                + ". p2bVariables.Count=" + p2bVariables.Count.ToString(), TraceLevelEnum.High);
                            }
                            else
                                tracer.LogEvent(methodName,0x3,String.Format("Unknown property for task with id '{0}': '{1}'.", taskID, name), TraceLevelEnum.Medium);
                            break;
                    } // switch
                }// foreach
            }

            // Runs after all rows, so properties that arrive in any order are all counted before
            // anything is reported missing.
            checkAllPropertiesSet();
        }

        /// <summary>
        /// Each check sits in its own try, so a field that was never assigned, and is therefore
        /// null, is reported instead of throwing NullReferenceException. Split never returns an
        /// empty array, so the Length checks catch only absent properties. For example, missing
        /// source and destination columns give 'SourceColumns,DestinationColumns property is
        /// missing or empty for task id: 7'.
        /// </summary>
        private void checkAllPropertiesSet()
        {
            string misingProperties = string.Empty;

            try
            {
                // Null and empty are both reported as missing.
                if (String.IsNullOrEmpty(sourceConnectionString))
                    misingProperties = "sourceConnectionString,";
            }
            catch
            {
                misingProperties = "sourceConnectionString,";
            }

            try
            {
                if (String.IsNullOrEmpty(sourceTableName))
                    misingProperties += "sourceTableName,";
            }
            catch
            {
                misingProperties += "sourceTableName,";
            }

            try
            {
                if (sourceColumns.Length == 0)
                    misingProperties += "SourceColumns,";
            }
            catch
            {
                misingProperties += "SourceColumns,";
            }

            try
            {
                if (sourceColumnTypes.Length == 0)
                    misingProperties += "SourceColumnTypes,";
            }
            catch
            {
                misingProperties += "SourceColumnTypes,";
            }

            try
            {
                if (destDataSourceName.Equals(String.Empty))
                    misingProperties += "destDataSourceName,";
            }
            catch
            {
                misingProperties += "destDataSourceName,";
            }

            try
            {
                if (destColumns.Length == 0)
                    misingProperties += "DestinationColumns,";
            }
            catch
            {
                misingProperties += "DestinationColumns,";
            }

            try
            {
                if (destColumnTypes.Length == 0)
                    misingProperties += "DestinationColumnTypes,";
            }
            catch
            {
                misingProperties += "DestinationColumnTypes,";
            }

            try
            {
                if (destColumnValues.Length == 0)
                    misingProperties += "DestinationColumnValues,";
            }
            catch
            {
                misingProperties += "DestinationColumnValues,";
            }

            if (misingProperties != string.Empty)
            {
                misingProperties = misingProperties.TrimEnd(',');
                misingProperties += " property is missing or empty for task id: " + taskID;

                throw new ApplicationException(misingProperties);
            }
        }

        /// <summary>
        /// Throws on the first bad row during loading, before checkAllPropertiesSet can gather a
        /// full list.
        /// </summary>
        private void assertPropertyValue(string propertyName, string propertyValue)
        {
            if(propertyValue == null || propertyValue == String.Empty) 
                throw new ApplicationException(String.Format("Task property '{0}' has an invalid value for task id {1}", propertyName, taskID));
        }

        #endregion
		
		#region Static Connection String Parse Method

		/// <summary>
		/// Looks for 'KEY=' without regard to case and returns the original-case text after it, up
		/// to the next ';' or the end. For example, ('Server=a;Database=B', 'database') gives 'B'.
		/// The first occurrence wins, even inside a longer key such as 'USER ID=' when searching
		/// for 'ID'. A missing key throws InvalidOperationException.
		/// </summary>
		public static string ParseConnectionString(string connectionString, string key)
		{
			string result = null;
			string searchKey = key.ToUpper() + "=";
			string upperCaseCS = connectionString.ToUpper();
			int position;

			position = upperCaseCS.IndexOf(searchKey);
			if (position == -1)
			{
				throw new InvalidOperationException(String.Format("the connection string does not contain '{0}'.",key));
			}
			string valueAndRest = connectionString.Substring(position + searchKey.Length);
 
			//check for a ';'
			string[] tmp = valueAndRest.Split(';');
			if (tmp.Length == 0)
				result = valueAndRest;
			else
				result = tmp[0];

			return result;	
		}

		#endregion

		#region Inner Types

		/// <summary>
		/// Defines the possible column types
		/// </summary>
		public enum ColumnType
		{
			/// <summary>
			/// Values match the integer codes in the pipe-separated type lists that loadProperties
			/// parses.
			/// </summary>
			TagData		= 1,
			Constant	= 2,
			Expression	= 3,
			Predefined	= 4,
			Field           = 5
		}

		#endregion
	}
}
