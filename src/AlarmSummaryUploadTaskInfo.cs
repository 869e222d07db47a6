/*
 * Loads and checks the settings of one upload task from the configuration database. The
 * constructor validates its arguments and then reads each name/value row of vw_UploadTaskInfo for
 * the task ID, keeping the names it recognises. It then confirms that each required setting is
 * present and pairs source with destination columns in a fixed order. A missing or empty setting,
 * or a connection that cannot be opened, throws, so a constructed instance holds a complete
 * configuration behind read-only properties.
 */
namespace Torleren.Historian.TaskManager {
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Runtime.InteropServices;
	using Torleren.TorlerenSCADA.Reports.Interop;
	using Torleren.TorlerenSCADA.Reports.Tracing;
	using Torleren.Historian.HistorianConnector;
	using Torleren.Historian.Utilities;
	using Torleren.Historian.Historian;

	[Guid("3D0DA4FE-D556-3165-A377-387306A16FC8")]
	public class AlarmSummaryUploadTaskInfo {
		/// <summary>
		/// Fixed order in which column pairs are built; Tag and OnDateTime are key columns that
		/// must appear among the source columns.
		/// </summary>
		private readonly string[] columnNames = {"Tag", "OnDateTime", "OffDateTime", "AckDateTime", "Name", "Desc", "Category", "Comment", "SumState", "State_Desc", "Type"};

		private string connectionString;
		private int taskID;
		private string sourceDataSourceName;
		private string destConnectionString;
		private string startDateTime;
		private string endDateTime;
		/// <summary>
		/// Raw pipe-separated lists as configured; entry i of sourceColumns corresponds to entry i
		/// of destColumns.
		/// </summary>
		private string[] sourceColumns;
		private string[] destColumns;
		/// <summary>
		/// Pairs rebuilt in columnNames order by loadSortedArrays; the properties return these, not
		/// the raw lists.
		/// </summary>
		private string[] sortedSourceColumns;
		private string[] sortedDestColumns;
		private string destTable;
		private Tracer tracer;

		public AlarmSummaryUploadTaskInfo(string connectionString, int taskID) {
			this.tracer = new Tracer(this.GetType());

			if (connectionString==null) {
				throw (new InvalidOperationException("ConnectionString has not been set."));
			}

			if (connectionString==String.Empty) {
				throw (new InvalidOperationException("ConnectionString is invalid."));
			}

			if (taskID<=0) {
				throw (new InvalidOperationException("Invalid task ID."));
			}

			this.connectionString = connectionString;
			this.taskID = taskID;

			// Runs only after both fields are set, because the query and the error messages use
			// taskID and the connection string.
			loadProperties();
		}

		#region Properties

		public string ConnectionString {
			get { return(connectionString); }
		}

		public int TaskID {
			get { return(taskID); }
		}
		
		public string SourceDataSourceName {
			get { return(sourceDataSourceName); }
		}

		public string DestinationConnectionString {
			get { return(destConnectionString); }
		}

		public string StartDateTime {
			get { return(startDateTime); }
		}

		public string EndDateTime {
			get { return(endDateTime); }
		}

		public string[] SourceColumns {
			get { return(sortedSourceColumns); }
		}

		public string[] DestinationColumns {
			get { return(sortedDestColumns); }
		}

		public string DestinationTable {
			get { return(destTable); }
		}
		#endregion

		#region Private members

		/// <summary>
		/// Null and empty count as invalid; a value of only whitespace is accepted.
		/// </summary>
		private void assertPropertyValue(string propertyName, string propertyValue) {
			if ((propertyValue == null) || (propertyValue == String.Empty)) {
				throw (new ApplicationException(String.Format("Task property '{0}' has an invalid value for task id {1}", propertyName, taskID)));
			}
		}

		/// <summary>
		/// Walks columnNames in order and, for each name found in the source list at a position
		/// below count, records the name and the destination entry at that same position. count is
		/// the shorter list length, so surplus entries are ignored, and source names outside
		/// columnNames are dropped. Example: source Tag|Name|OnDateTime with destination A|B gives
		/// count 2; Tag pairs with A, OnDateTime sits at position 2 and is skipped, and Name pairs
		/// with B.
		/// </summary>
		private void loadSortedArrays() {
			int count = (this.sourceColumns.Length > this.destColumns.Length) ? this.destColumns.Length : this.sourceColumns.Length;
			this.sortedSourceColumns = new string[count];
			this.sortedDestColumns = new string[count];
			int sortIndex = 0;
			foreach (string columnName in this.columnNames) {
				int pos = Array.IndexOf(this.sourceColumns, columnName);
				// A missing key column throws even if other pairs could still be formed.
				if (columnName == "Tag" || columnName == "OnDateTime") {
					if (pos < 0) {
						throw (new ApplicationException("Key column '" + columnName + "' is missing for task id: " + this.taskID));
					}
				}

				if (pos >= 0 && pos < count) {
					this.sortedSourceColumns[sortIndex] = columnName;
					this.sortedDestColumns[sortIndex++] = this.destColumns[pos];

					// Ends the walk once count pairs have been filled.
					if (sortIndex>=count) {
						break;
					}
				}
			}			
		}

		private void loadProperties() {
			// Each row is one named property; some rows also carry joined columns
			// (ConnectionString, DestinationTable, DataSourceName) that are read below.
			string cmdString = "SELECT * FROM vw_UploadTaskInfo WHERE TaskID = " + taskID;
			DataTable dataTable = new DataTable();
			using (SqlConnection conn = new SqlConnection(DataAccess.RemoveProvider(connectionString))) {
				try {
					conn.Open();
				} catch(Exception ) {
					// Any failure to open is reported as an invalid connection string, and the
					// original exception is not attached.
					throw (new ArgumentException("Invalid connection string"));
				}		

				using (SqlDataAdapter da = new SqlDataAdapter(cmdString, conn)) {				
					da.Fill(dataTable);
				}
			}
			
			// No rows means the task ID has no configuration.
			if (dataTable.Rows.Count == 0) {
				throw (new InvalidOperationException(String.Format("Task properties not found for task ID: {0}", taskID)));
			}

			foreach (DataRow dataRow in dataTable.Rows) {
				string propertyValue = dataRow["Value"].ToString();
				string propertyName = dataRow["Name"].ToString();

				switch(propertyName) {
				case "DestinationColumns":
					assertPropertyValue(propertyName, propertyValue);
					this.destColumns = propertyValue.Split('|');
					break;
				case "DestinationDataSourceID":
					// For the ID properties the useful text is in a joined column rather than
					// Value, and it replaces propertyValue before the empty check.
					propertyValue = Torleren.Historian.Utilities.ConnectionString.RemoveProvider(dataRow["ConnectionString"].ToString());
					assertPropertyValue(propertyName, propertyValue);
					destConnectionString = propertyValue;
					break;
				case "DestinationTableID":
					propertyValue = dataRow["DestinationTable"].ToString();
					assertPropertyValue(propertyName, propertyValue);
					destTable = propertyValue;
					break;
				case "SourceColumns":
					assertPropertyValue(propertyName, propertyValue);
					this.sourceColumns = propertyValue.Split('|');
					break;
				case "SourceDataSourceID":
					propertyValue = dataRow["DataSourceName"].ToString();
					assertPropertyValue(propertyName, propertyValue);
					sourceDataSourceName = propertyValue;
					break;
				// These property names are the literal variable syntax; the start and end values
				// are stored as raw text and are not evaluated here.
				case "P2BVariable(\"StartDateTime\")":
					assertPropertyValue(propertyName, propertyValue);
					startDateTime = propertyValue;
					break;
				case "P2BVariable(\"EndDateTime\")":
					assertPropertyValue(propertyName, propertyValue);
					endDateTime = propertyValue;
					break;
				// Recognised properties that this class does not use; listing them keeps them out
				// of the unknown-property log.
				case "SourceTableID":
					break;
				case "SourceTags":
					break;
				case "SourceColumnStyle":
					break;
				case "SourceColumnTypes":
					break;
				case "SourceColumnValues":
					break;
				case "DestinationTags":
					break;
				case "DestinationColumnStyle":
					break;
				case "DestinationColumnTypes":
					break;
				case "DestinationColumnValues":
					break;
				case "Where":
					break;
				default:
					// An unknown name is only logged and does not stop the load.
					tracer.LogEvent("loadProperties", 1, String.Format("Unknown property for task with id '{0}': '{1}'.", taskID, propertyName), TraceLevelEnum.Medium);
					break;
				}
			}			

			// Check that all properties are set
			checkAllPropertiesSet();

			// Load sorted arrays (match source and destination columns)
			loadSortedArrays();
		}

		private void checkAllPropertiesSet() {
			string missing = null;

			// Only the first missing setting in this order is named in the exception.
			if ((destColumns==null) || (destColumns.Length==0)) {
				missing = "DestinationColumns";
			} else if ((sourceColumns == null) || (sourceColumns.Length == 0)) {
				missing = "SourceColumns";
			} else if ((destConnectionString==null) || (destConnectionString.Equals(string.Empty))) {
				missing = "DestinationDataSourceID";
			} else if ((destTable==null) || (destTable.Equals(string.Empty))) {
				missing = "DestinationTableID";
			} else if ((sourceDataSourceName == null) || (sourceDataSourceName.Equals(string.Empty))) {
				missing = "SourceDataSourceID";
			} else if ((startDateTime == null) || (startDateTime.Equals(string.Empty))) {
				missing = "StartDateTime";
			} else if ((endDateTime == null) || (endDateTime.Equals(string.Empty))) {
				missing = "EndDateTime";
			}

			if (missing!=null) {
				missing = missing + " property is missing or empty for task id: " + taskID;				
				throw (new ApplicationException(missing));
			}
		}
		#endregion

	}
}
