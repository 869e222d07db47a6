using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

using Torleren.Historian.Utilities;
using Torleren.TorlerenSCADA.Reports.Tracing;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Class encapsulating the properties for a SQL DTS Package
	/// </summary>
	[Guid("363A30F6-510A-3523-9426-5FAC3FFBBA19")]
	public class SQLDTSPackageTaskInfo
	{
		private string connectionString;
		private string description;
		private string dtsPackageFilename;
		private string dtsPackageName;
		private string dtsPackageServer;
		private string dtsPackageServerUsername;
		private string dtsPackageServerPassword;
		private string dtsPackagePassword;
		private string dtsPackageID;
		private string dtsPackageVersionID;
		private int taskID;
		private Tracer tracer;
		private string taskName;

		/// <summary>
		/// Constructor which takes the database connection string and the unique taskID
		/// </summary>
		/// <param name="connectionString">The database connection string to obtain the task properties</param>
		/// <param name="taskID">The unique ID of this task whose properties we are going to obtain</param>
		public SQLDTSPackageTaskInfo(string connectionString, int taskID)
		{			
			this.tracer = new Tracer(this.GetType());

			if (connectionString ==null)
			{
				throw new InvalidOperationException("ConnectionString has not been set.");
			}

			if (connectionString==String.Empty)
			{
				throw new InvalidOperationException("ConnectionString is invalid.");
			}

			if (taskID <= 0)
			{
				throw new InvalidOperationException("Invalid task ID.");
			}

			this.connectionString = connectionString;
			this.taskID = taskID;

			loadProperties();
		}

		/// <summary>
		/// The database connection used to obtain the task properties for the task
		/// </summary>
		public string ConnectionString
		{
			get
			{
				return connectionString;
			}
		}

		/// <summary>
		/// Task description
		/// </summary>
		public string Description
		{
			get
			{
				return description;
			}
		}	

		/// <summary>
		/// Task ID that is associated with this task
		/// </summary>
		public Int32 TaskID
		{
			get
			{
				return taskID;
			}
		}

		/// <summary>
		/// The SQL DTS Package Name
		/// </summary>
		public string DtsPackageName
		{
			get
			{
				return dtsPackageName;
			}
		}

		/// <summary>
		/// The optional DTS Package filename, this is an alternative to the server and the package name
		/// </summary>
		public string DtsPackageFilename
		{
			get
			{
				return dtsPackageFilename;
			}
		}

		/// <summary>
		/// Gets the SQL Package Server to launch the package from
		/// </summary>
		public string DtsPackageServer
		{
			get
			{
				return dtsPackageServer;
			}
		}
		/// <summary>
		/// Gets the SQL Package Server Username to user when connecting to the running the package
		/// </summary>
		public string DtsPackageServerUsername
		{
			get
			{
				return dtsPackageServerUsername;
			}
		}
		/// <summary>
		/// Gets the SQL Package Server Password to user when connecting to the running the package
		/// </summary>
		public string DtsPackageServerPassword
		{
			get
			{
				return dtsPackageServerPassword;
			}
		}
		/// <summary>
		/// Gets the SQL Package Password to user when connecting to the running the package on the server
		/// </summary>
		public string DtsPackagePassword
		{
			get
			{
				return dtsPackagePassword;
			}
		}
		/// <summary>
		/// Gets the SQL Package GUID of the DTS package
		/// </summary>
		public string DtsPackageID
		{
			get
			{
				return dtsPackageID;
			}
		}

		/// <summary>
		/// Gets the SQL Package Version ID for the package
		/// </summary>
		public string DtsPackageVersionID
		{
			get
			{
				return dtsPackageVersionID;
			}
		}

		/// <summary>
		/// Returns the task name.
		/// </summary>
		public string TaskName
		{
			get
			{
				return this.taskName;
			}
		}

		

		/// <summary>
		/// Loads the task properties from the task properties table
		/// </summary>
		private void loadProperties()
		{				
			using (DataTable data = new DataTable())
			{
				string query;
				using (SqlConnection conn = new SqlConnection())
				{
					conn.ConnectionString = DataAccess.RemoveProvider(this.connectionString);
					query = @"SELECT dbo.tb_TaskProperties.*,  dbo.tb_Tasks.Name AS TaskName
									FROM   dbo.tb_TaskProperties INNER JOIN
										   dbo.tb_Tasks ON dbo.tb_TaskProperties.TaskID = dbo.tb_Tasks.ID
									WHERE TaskID = " + this.taskID;
					try
					{
						conn.Open();			
					}
					catch (Exception)
					{
						// The open failure is replaced by this exception, and the original is not
						// attached.
						throw new ArgumentException("Invalid connection string");
					}

					using (SqlDataAdapter sqlDataAdapter1 = new SqlDataAdapter(query, conn))
					{
						sqlDataAdapter1.Fill(data);
					}
				}

				if (data.Rows.Count == 0)
				{
					// When no rows are found, this class raises ArgumentException.
					throw new ArgumentException(String.Format("Task properties not found for task ID: {0}",taskID));
				}								

				taskName = (string) data.Rows[0]["TaskName"];

				foreach (DataRow row in data.Rows)
				{
					string val = row["Value"].ToString();
					string key = row["Name"].ToString();

					switch (key)
					{
						case "Description":
							this.description = val;
							break;
						// The filename, server and credential rows are optional on their own. The
						// rules that link them are enforced in checkAllPropertiesSet.
						case "DTSPackageFilename":
							dtsPackageFilename = val;
							break;
						case "DTSPackageName":
							// The package name, ID and version ID must be non-empty whenever their
							// rows are present.
							assertPropertyValue(key, val);
							dtsPackageName = val;
							break;						
						case "DTSPackageServer":
							dtsPackageServer = val;
							break;
						case "DTSPackageServerUsername":
							dtsPackageServerUsername = val;
							break;
						case "DTSPackageServerPassword":
							dtsPackageServerPassword = val;
							break;
						case "DTSPackagePassword":
							dtsPackagePassword = val;
							break;
						case "DTSPackageID":
							assertPropertyValue(key, val);
							dtsPackageID = val;
							break;
						case "DTSPackageVersionID":
							assertPropertyValue(key, val);
							dtsPackageVersionID = val;
							break;
						default:
							tracer.LogEvent("loadProperties", (decimal) TraceSampleEnum.DiagL1, 
								String.Format("Unknown property for task with id '{0}': '{1}'.",taskID,key), TraceLevelEnum.Warning);													
							break;
					}
				}			
			}

			checkAllPropertiesSet();
		}

		/// <summary>
		/// Checks to see if all properties are set for the SQL DTS task
		/// </summary>
		private void checkAllPropertiesSet()
		{
			string s = string.Empty;
		
			try
			{				
				// Null fields throw here and are caught, so a missing row is reported the same way
				// as an empty value.
				if (dtsPackageName.Length == 0)
				{
					s += "DTSPackageName" + ",";
				}
			}
			catch
			{
				s += "DTSPackageName" + ",";
			}

			try
			{
				if (dtsPackageID.Length == 0)
				{
					s += "DTSPackageID" + ",";
				}
			}
			catch
			{
				s += "DTSPackageID" + ",";
			}

			try
			{
				if (dtsPackageVersionID.Length == 0)
				{
					s += "DTSPackageVersionID" + ",";
				}
			}
			catch
			{
				s += "DTSPackageVersionID" + ",";
			}
			
			// At least one of filename or server is required; if both are empty, both names are
			// reported. When a server is given, a username is required, but a password may be
			// empty. A filename alone needs no credentials.
			if ((dtsPackageFilename == null || dtsPackageFilename.Length == 0) &&
				(dtsPackageServer == null || dtsPackageServer.Length == 0))
			{
				s += "DTSPackageServer" + ",";
				s += "DTSPackageFilename" + ",";
			}
			else if (dtsPackageServer != null && dtsPackageServer.Length != 0)
			{
				if (dtsPackageServerUsername == null || dtsPackageServerUsername.Length == 0)
				{
					s += "DTSPackageServerUsername" + ",";
				}
			}

			// Every missing name is collected before throwing, so one exception lists all the
			// gaps. For example: "DTSPackageID,DTSPackageServer,DTSPackageFilename property is
			// missing or empty for task id: 12".
			if (s != string.Empty)
			{
				s = s.TrimEnd(',');								
				s += " property is missing or empty for task id: " + this.taskID;
				throw new ApplicationException(s);
			}
		}

		/// <summary>
		/// Checks the value the task prop value passed in to ensure that it is 
		/// not empty
		/// </summary>
		/// <param name="propertyName">The property name that we have obtained 
		/// the value for</param>
		/// <param name="propertyValue">The property value to check</param>
		private void assertPropertyValue(string propertyName, string propertyValue)
		{
			if (propertyValue == null || propertyValue == String.Empty)
			{
				throw new ApplicationException(String.Format("Task property '{0}' has an " +
					"invalid value for task id {1}", propertyName, taskID));
			}
		}
	}
}
