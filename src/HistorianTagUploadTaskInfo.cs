/*
 * Loads and checks the settings of one upload task. The constructor reads every name/value row of
 * the task from vw_UploadTaskInfo and stores the recognised ones in fields. It throws unless all
 * required settings are present, so any instance that exists has them set, and only SamplePeriod
 * may be null or empty. The fields are exposed read-only, and GetTagSource later uses the stored
 * tag IDs to fetch their linked attribute rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;

using Torleren.TorlerenSCADA.Reports.Tracing;

using Torleren.Historian.Utilities;
using System.Runtime.InteropServices;

namespace Torleren.Historian.TaskManager
{
    [Guid("799CBE7A-087B-31BC-8AA2-5F4820E194B3")]
	public class HistorianTagUploadTaskInfo
	{
		#region Private Vars

		private string connectionString;
		
		private int taskID;

		private string destConnectionString;

		private string destTableName;

		private string[] sourceColumns;

		private string[] sourceTags;

		private string[] destColumns;

		private string endDateTime;
		
		private string startDateTime;

		private string samplePeriod;

		private string sourceHistorianFolderID;

		/// <summary>
		/// Used only to log setting names that loadProperties does not recognise.
		/// </summary>
		private Tracer tracer;

		#endregion
		#region Constructors

		public HistorianTagUploadTaskInfo(string connectionString, int taskID)
		{
			// Created first because loadProperties, called below, may log through it.
			tracer = new Tracer(this.GetType());

			// All three argument checks throw InvalidOperationException before any database
			// access.
			if(connectionString == null)
			{
				throw new InvalidOperationException("ConnectionString has not been set.");
			}

			if(connectionString == string.Empty)
			{
				throw new InvalidOperationException("ConnectionString is invalid.");
			}
		
			if(taskID <= 0)
			{
				throw new InvalidOperationException("Invalid task ID.");
			}

			// Stored as given, and RemoveProvider is applied each time a SqlConnection is built
			// from it.
			this.connectionString = connectionString;
			this.taskID = taskID;

			loadProperties();
		}

		#endregion

		#region Public Properties

		public string ConnectionString
		{
			get { return connectionString; }
		}

		public int TaskID
		{
			get 
			{
				return taskID;
			}
		}

		public string DestinationConnectionString
		{
			get 
			{
				return destConnectionString;
			}
		}

		public string DestinationTableName
		{
			get 
			{
				return destTableName;
			}
		}
	
		public string[] SourceColumns
		{
			get 
			{
				return sourceColumns;
			}
		}

		public string[] DestinationColumns
		{
			get 
			{
				return destColumns;
			}
		}

		public string StartDateTime
		{
			get 
			{
				return startDateTime;
			}
		}

		public string EndDateTime
		{
			get 
			{
				return endDateTime;
			}
		}

		public string SourceHistorianFolder
		{
			get 
			{
				return sourceHistorianFolderID;
			}
		}

		/// <summary>
		/// Not validated, so it can be null or empty, and the caller evaluates it as a duration.
		/// </summary>
		public string SamplePeriod
		{
			get 
			{
				return samplePeriod;
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Queries vw_LinkedAttributes once per source tag ID and fills all results into one table,
		/// so rows follow the order of SourceTags. An ID with no match adds no row and raises no
		/// error.
		/// </summary>
		public DataTable GetTagSource()
		{
			DataTable dtLinkedProperty = new DataTable() ;

			using (SqlConnection cn = new SqlConnection())
			{
				cn.ConnectionString = DataAccess.RemoveProvider(connectionString);
				cn.Open();

				// sourceTags is non-null here, because the constructor fails otherwise.
				for(int i=0;i<sourceTags.Length;i++)
				{
					string commandText = "SELECT * FROM vw_LinkedAttributes WHERE ID = @id";
					try
					{
						using (SqlDataAdapter da = new SqlDataAdapter(commandText, cn))
						{
							// The ID is passed as a parameter, so its text never becomes part of
							// the SQL.
							da.SelectCommand.Parameters.AddWithValue("@id", (object)sourceTags[i] ?? DBNull.Value);
							da.Fill( dtLinkedProperty ) ;
						}
					}
					catch (Exception ex)
					{
						// A failed query is fatal for any tag, so no tag's linked properties go
						// missing from the table.
						throw( new InvalidOperationException(string.Format("Linked properties not found for Attribute ID: {0}" , sourceTags[i]), ex));
					}

				}
			}
			return dtLinkedProperty;
		}
		#endregion

		#region Private Methods

		private void loadProperties()
		{
			#region Create SQL Data Adapter to fetch task information

			// taskID is an int, so the concatenation adds only digits.
			string sql = "SELECT * FROM vw_UploadTaskInfo WHERE TaskID = " + taskID;
			using (DataTable table = new DataTable())
			{
				#region Retrieve data matching the current Task ID

				using (SqlConnection connection = new SqlConnection())
				{
					connection.ConnectionString = DataAccess.RemoveProvider(connectionString);
					
					try
					{
						// Any open failure becomes an ArgumentException without the original
						// exception attached.
						connection.Open();
					}
					catch (Exception) 
					{ 
						throw new ArgumentException("Invalid connection string"); 
					}

					using (SqlDataAdapter adapter = new SqlDataAdapter(sql, connection))
					{
						//Populate the data table taskInfoTable
						adapter.Fill(table);
					}
				}

				#endregion

				// A task with no rows fails here, and a task whose rows are incomplete fails in
				// checkAllPropertiesSet.
				if (table.Rows.Count == 0)
				{
					throw new InvalidOperationException(string.Format("Task properties not found for task ID: {0}", taskID));
				}

				string propValue, propName;
				// Each row is one setting, and if a name repeats, the last row's value wins.
				foreach (DataRow row in table.Rows)
				{
					#region Go through all properties in turn and set relevant data into the instance variables
					propValue = row["Value"].ToString();
					propName = row["Name"].ToString();

					switch (propName)
					{
						#region Properties from tb_Tasks
						case "DestinationColumns":
							assertPropertyValue(propName, propValue);
							// Split on '|', so "TimeStamp|Value" gives ["TimeStamp", "Value"].
							// HistorianTagUpload pairs these by position with SourceColumns.
							destColumns = propValue.Split('|');
							break;

						case "DestinationDataSourceID":
							// For this setting the usable value is the row's ConnectionString
							// column, not Value.
							propValue = row["ConnectionString"].ToString();
							assertPropertyValue(propName, propValue);
							destConnectionString = Utilities.ConnectionString.RemoveProvider(propValue);
							break;

						case "DestinationTableID":
							// Likewise, the table name comes from the DestinationTable column.
							propValue = row["DestinationTable"].ToString();
							assertPropertyValue(propName, propValue);
							destTableName = propValue;
							break;

						case "SourceColumns":
							assertPropertyValue(propName, propValue);
							sourceColumns = propValue.Split('|');
							break;

                        case "SourceHistorianFolderID":
                            assertPropertyValue(propName, propValue);
                            sourceHistorianFolderID = propValue;
                            break;

						case "SourceTags":
							assertPropertyValue(propName, propValue);
							sourceTags = propValue.Split('|');
							break;
						#endregion

						#region Properties from Repository
						case "P2BVariable(\"EndDateTime\")":
							assertPropertyValue(propName, propValue);
							endDateTime = propValue;
							break;

						case "P2BVariable(\"StartDateTime\")":
							assertPropertyValue(propName, propValue);
							startDateTime = propValue;
							break;

                        case "P2BVariable(\"SamplePeriod\")":
							// Not asserted, so an empty sample period is accepted.
							samplePeriod = propValue;
							break;
						#endregion
                        #region Ignored properties
                        // Known names that this task does not use.
                        case "SourceDataSourceID":
                            break;
                        case "SourceTableID":
                            break;
                        #endregion
                        default:
                            // Unknown names are logged as warnings and do not fail the load.
                            tracer.LogEvent("loadProperties", 1, string.Format ("Unknown property for task with id '{0}': '{1}'.", taskID, propName), TraceLevelEnum.Warning);
							break;
					}
					#endregion
				}

				table.Clear();
			}

			#endregion

			checkAllPropertiesSet();
		}

		/// <summary>
		/// Collects every missing setting before throwing, so one exception names them all.
		/// </summary>
		private void checkAllPropertiesSet()
		{
			string missingPropertyNames = string.Empty;
			
            #region Checking Properties
            try
			{
				// Each check has its own try because a field that was never assigned is null. The
				// resulting NullReferenceException is caught and counted the same as an empty
				// value.
				if (destColumns.Length == 0)
					missingPropertyNames = "DestinationColumns,";
			}
			catch
			{
                missingPropertyNames = "DestinationColumns,";
            }

            try
            {
                if (destConnectionString.Equals(string.Empty))
                    missingPropertyNames += "DestinationDataSourceID,";
            }
            catch
            {
                missingPropertyNames += "DestinationDataSourceID,";
            }

            try
            {
                if (destTableName.Equals(string.Empty))
                    missingPropertyNames += "DestinationTableID,";
            }
            catch
            {
                missingPropertyNames += "DestinationTableID,";
            }

            try
            {
                if (endDateTime.Equals(string.Empty))
                    missingPropertyNames += "EndDateTime,";
            }
            catch
            {
                missingPropertyNames += "EndDateTime,";
            }

            try
            {
                if (sourceColumns.Length == 0)
                    missingPropertyNames += "SourceColumns,";
            }
            catch
            {
                missingPropertyNames += "SourceColumns,";
            }

            try
            {
                if (sourceHistorianFolderID.Equals(string.Empty))
                    missingPropertyNames += "SourceHistorianFolderID,";
            }
            catch
            {
                missingPropertyNames += "SourceHistorianFolderID,";
            }

            try
            {
                if (sourceTags.Length == 0)
                    missingPropertyNames += "SourceTags,";
            }
            catch
            {
                missingPropertyNames += "SourceTags,";
            }

            try
            {
                if (startDateTime.Equals(string.Empty))
                    missingPropertyNames += "StartDateTime,";
            }
            catch
            {
                missingPropertyNames += "StartDateTime,";
            }
            #endregion
            // With EndDateTime and SourceTags missing for task 7, the message becomes
            // "EndDateTime,SourceTags Property is missing or empty for task id: 7".
            if ( missingPropertyNames != string.Empty)
			{
				missingPropertyNames = missingPropertyNames.TrimEnd(new char[]{','});
				missingPropertyNames += " Property is missing or empty for task id: " + taskID;
                throw new ApplicationException(missingPropertyNames);
			}
		}

		/// <summary>
		/// Applied to required settings as they are read, so an empty value fails at once and names
		/// the setting.
		/// </summary>
		private void assertPropertyValue(string propertyName, string propertyValue)
		{
			if( propertyValue == null || propertyValue == string.Empty )
			{
				string message = string.Format("Task property '{0}' has an invalid value for task id {1}", propertyName, taskID);
				throw new ApplicationException(message);
			}
		}

		#endregion

	}
}
