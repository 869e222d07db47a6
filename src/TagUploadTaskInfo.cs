/*
 * Loads and holds the settings of one tag upload task, which TagDataUpload reads. The constructor
 * validates its arguments, then reads the task's property rows from the task database view and
 * maps each row's Name to a field, taking some values from joined columns. Source column names,
 * types and values are parallel '|'-separated lists that TagDataUpload indexes together.
 * checkAllPropertiesSet then throws one exception listing every required property that never
 * arrived or is empty.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using Torleren.Historian.Utilities;


namespace Torleren.Historian.TaskManager
{		
	/// <summary>
	/// Summary description for TagUploadTaskInfo.
	/// </summary>
	public class TagUploadTaskInfo
	{
        string connectionString;
        int taskID;

		/// <summary>
		/// Both come from the SourceDataSourceID row: the ID from Value and the name from the
		/// joined DataSourceName column.
		/// </summary>
		string sourceDataSourceName;
		int sourceDataSourceID;

		string destConnectionString;
		string destTableName;

		/// <summary>
		/// Parallel arrays: TagDataUpload indexes types and values by position in sourceColumns,
		/// and their lengths are not compared here.
		/// </summary>
		string[] sourceColumns;
		ColumnType[] sourceColumnTypes;
        string[] sourceColumnValues;

		/// <summary>
		/// Only the destination column names are loaded, with no types or values.
		/// </summary>
		string[] destColumns;

        #region Public Methods

        public TagUploadTaskInfo( string connectionString, int taskID )
        {
            // Bad arguments throw before any database access.
            if( connectionString == null )
                throw new InvalidOperationException( "ConnectionString has not been set." );

            if( connectionString == string.Empty )
                throw new InvalidOperationException( "ConnectionString is invalid." );

            if( taskID <= 0 )
                throw new InvalidOperationException( "Invalid task ID." );

            this.connectionString = connectionString;
            this.taskID = taskID;
            loadProperties();
        }

        #endregion

        public string ConnectionString
        {
            get{ return connectionString; }
        }

        public int TaskID
        {
            get{ return taskID; }
        }

        public string SourceDataSourceName
		{
			get{ return sourceDataSourceName; }
		}

        public int SourceDataSourceID
        {
            get{ return sourceDataSourceID; }
        }

        public string DestinationConnectionString
        {
            get{ return destConnectionString; }
        }

        public string DestinationTableName
        {
            get{ return destTableName; }
        }

        public string[] SourceColumns
        {
            get{ return sourceColumns; }
        }

        public string[] DestinationColumns
        {
            get{ return destColumns; }
        }

        public ColumnType[] SourceColumnTypes
        {
            get{ return sourceColumnTypes; }
        }

        public string[] SourceColumnValues
        {
            get{ return sourceColumnValues; }
        }

        #region Internal Methods

        private void loadProperties()
		{
			using( DataTable dataTable = new DataTable() )
			{
				using( System.Data.SqlClient.SqlConnection connection = new SqlConnection() )
				{
					connection.ConnectionString = DataAccess.RemoveProvider( connectionString );
					
					string sqlCmd = "SELECT * FROM vw_UploadTaskInfo WHERE TaskID = " + taskID;
                    try
                    {
                        connection.Open();
                    }
                    catch(Exception)
                    {
                        // Any failure to open becomes this ArgumentException, without the original
                        // exception attached.
                        throw new ArgumentException("Invalid connection string");
                    }

					using(SqlDataAdapter dataAdapter = new SqlDataAdapter(sqlCmd,connection))
					{
						dataAdapter.Fill(dataTable);	
					}
				}

                // No data returned for this Task ID. Terminate the load process
                if (dataTable.Rows.Count == 0)
                    throw new InvalidOperationException(String.Format("Task properties not found for task ID: {0}", taskID));                

				// Names not handled by the switch are ignored without logging; a repeated name
				// overwrites the earlier value.
				foreach (DataRow row in dataTable.Rows)
				{
					string value = row["Value"].ToString();
					string name = row["Name"].ToString();
					switch (name)
					{
						case "SourceDataSourceID" :
							assertPropertyValue(name, value);
							// Int32.Parse throws FormatException for a non-numeric ID. Both checks
							// in this case report under the name SourceDataSourceID.
							sourceDataSourceID = Int32.Parse(value);
							
							//get the source data source name
							value = row["DataSourceName"].ToString();
							assertPropertyValue(name, value);
							sourceDataSourceName = value;
							break;
						case "SourceColumns" :
							assertPropertyValue(name, value);
							sourceColumns = value.Split('|');
							break;
						case "SourceColumnTypes" :
							assertPropertyValue(name, value);
							string[] tokens = value.Split('|');
							sourceColumnTypes = new ColumnType[tokens.Length];
							for(int i=0; i<sourceColumnTypes.Length; i++)
								sourceColumnTypes[i] = (ColumnType)Int32.Parse(tokens[i]);
							break;
                        case "SourceColumnValues":
                            assertPropertyValue(name, value);
                            // For example 'A;B|5|DateTime' gives three entries; TagDataUpload
                            // later splits the first of them into two rows.
                            sourceColumnValues = value.Split('|');
                            break;
                        case "DestinationDataSourceID":
                            // The stored Value is replaced by the joined ConnectionString column
                            // passed through RemoveProvider. TagDataUpload prepends a provider if
                            // 'Provider=' is then absent.
                            value = Utilities.ConnectionString.RemoveProvider(row["ConnectionString"].ToString());
                            assertPropertyValue(name, value);
                            destConnectionString = value;
                            break;
						case "DestinationTableID" :
							// The table name comes from the joined DestinationTable column;
							// TagDataUpload inserts it unquoted into its SELECT.
							value = row["DestinationTable"].ToString();
							assertPropertyValue(name, value);
							destTableName = value;
							break;
						case "DestinationColumns" :
							assertPropertyValue(name, value);
							destColumns = value.Split('|');
							break;
					}
				}
			}

            checkAllPropertiesSet();
		}

        /// <summary>
        /// Each check sits in its own try, so a never-set, null field becomes a listed name instead
        /// of an exception. sourceDataSourceName stands for the SourceDataSourceID property; the
        /// numeric sourceDataSourceID is not checked.
        /// </summary>
        private void checkAllPropertiesSet()
        {
            string misingProperties = string.Empty;

            try
            {
                if (String.IsNullOrEmpty(sourceDataSourceName))
                    misingProperties = "sourceDataSourceID,";
            }
            catch
            {
                misingProperties = "sourceDataSourceID,";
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
                if (sourceColumnValues.Length == 0)
                    misingProperties += "SourceColumnValues,";
            }
            catch
            {
                misingProperties += "SourceColumnValues,";
            }


            try
            {
                if (destConnectionString.Equals(String.Empty))
                    misingProperties += "DestinationDataSourceID,";
            }
            catch
            {
                misingProperties += "DestinationDataSourceID,";
            }

            try
            {
                if (destTableName.Equals(String.Empty))
                    misingProperties += "DestinationTableID,";
            }
            catch
            {
                misingProperties += "DestinationTableID,";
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

            if (misingProperties != string.Empty)
            {
                misingProperties = misingProperties.TrimEnd(',');
                misingProperties += " property is missing or empty for task id: " + taskID;

                throw new ApplicationException(misingProperties);
            }
        }

        /// <summary>
        /// Throws on the first bad row, before checkAllPropertiesSet can gather a full list.
        /// </summary>
        private void assertPropertyValue(string propertyName, string propertyValue)
        {
            if (propertyValue == null || propertyValue == String.Empty)
                throw new ApplicationException(String.Format("Task property '{0}' has an invalid value for task id {1}", propertyName, taskID));
        }
		
		#endregion

		#region Inner Types

		/// <summary>
		/// Defines the possible column types
		/// </summary>
		public enum ColumnType
		{
			/// <summary>
			/// Integer codes parsed from SourceColumnTypes; getSourceTable in TagDataUpload
			/// switches on these to decide how each cell is filled.
			/// </summary>
			TagData		= 1,
			Constant	= 2,
			Expression	= 3,
			Predefined	= 4,
            Field       = 5
		}

        #endregion
    }
}
