using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using Torleren.Historian.Utilities;
using Torleren.TorlerenSCADA.Reports.Tracing;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Class encapsulating the properties for an ActiveX task
	/// </summary>
	[Guid("4F854882-3943-3F21-B9C7-DC802D5EE96B")]
	public class ActiveXTaskInfo
	{
		private string connectionString;
		private string description;		
		private string activexLanguage;
		private string activexScript;
		private int taskID;
		private Tracer tracer;
		private string taskName;
		/// <summary>
		/// The table is case-insensitive, so variable names match whatever their case in the
		/// database or the script.
		/// </summary>
		private Hashtable p2bVariables = CollectionsUtil.CreateCaseInsensitiveHashtable();

		/// <summary>
		/// Constructor which takes the database connection string and the unique taskID
		/// </summary>
		/// <param name="connectionString">The database connection string to obtain the task properties</param>
		/// <param name="taskID">The unique ID of this task whose properties we are going to obtain</param>
		public ActiveXTaskInfo(string connectionString, int taskID)
		{
			tracer = new Tracer(this.GetType());
			tracer.RegistrySection = Constants.TASK_MANAGER;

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

			// Properties load inside the constructor, so any instance that exists has passed
			// checkAllPropertiesSet. Every load or validation failure surfaces as an exception
			// from the constructor.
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
		/// The language that the ActiveX script is written in
		/// </summary>
		public string ActiveXLanguage
		{
			get
			{
				return activexLanguage;
			}
		}

		/// <summary>
		/// The ActiveX script code to run
		/// </summary>
		public string ActiveXScript
		{
			get
			{
				return activexScript;
			}
		}

		/// <summary>
		/// The P2B variables that have been passwd to this task. Note these values are not part of the
		/// task properties and are simply variables passed by value from the scheduler or whatever called the task.
		/// </summary>
		public Hashtable P2BVariables
		{
			get
			{ 
				return this.p2bVariables;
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
			int threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
			string methodNameAndParamList = "loadProperties():ThreadID=" + threadId.ToString();
			
			using (DataTable data = new DataTable())
			{
				string query;
				using (SqlConnection conn = new SqlConnection())
				{
					conn.ConnectionString = DataAccess.RemoveProvider(this.connectionString);
					// The query returns one row per property, and each row carries the same task
					// name. taskID is an int, so only digits are concatenated into the SQL.
					query = @"SELECT dbo.tb_TaskProperties.*,  dbo.tb_Tasks.Name AS TaskName
									FROM   dbo.tb_TaskProperties INNER JOIN
										   dbo.tb_Tasks ON dbo.tb_TaskProperties.TaskID = dbo.tb_Tasks.ID
									WHERE TaskID = " + this.taskID;
					try
					{
						conn.Open();			
					}
					catch (Exception ex)
					{
						// A failure to open is rethrown as ArgumentException, and the original
						// exception is kept as the inner exception.
						throw new ArgumentException("Invalid connection string",ex);
					}

					using (SqlDataAdapter sqlDataAdapter1 = new SqlDataAdapter(query, conn))
					{
						sqlDataAdapter1.Fill(data);
					}
				}

				// No rows means either the task has no properties or no tb_Tasks row matches,
				// because of the inner join.
				if (data.Rows.Count == 0)
				{
					throw new InvalidOperationException(String.Format("Task properties not found for task ID: {0}",taskID));
				}								

				// The name is read from the first row. The cast throws if Name is DBNull.
				taskName = (string) data.Rows[0]["TaskName"];

				foreach (DataRow row in data.Rows)
				{
					// DBNull.ToString() yields an empty string, so a null Value fails
					// assertPropertyValue for required keys.
					string val = row["Value"].ToString();
					string key = row["Name"].ToString();

					switch (key)
					{
						// This property is recognised but ignored, because the entry point is
						// always Main.
						case "ActiveXScriptFunctionName":
							break;
						case "Description":
							this.description = val;
							break;
						case "ActiveXScriptLanguage":
							assertPropertyValue(key, val);
							this.activexLanguage = val;
							break;
						case "ActiveXScript":
							assertPropertyValue(key, val);
							this.activexScript = val;
							break;
						default:
							// Names that match the P2B pattern become variables keyed by the regex
							// "key" group. Hashtable.Add throws on a duplicate key, compared
							// case-insensitively.
							if (Task.P2BVariableRegex.IsMatch(key))
							{
								string id = Task.P2BVariableRegex.Match(key).Groups["key"].Value;
								p2bVariables.Add(id, val);
							}
							else
							{
								// Unknown property names only log a warning; they do not fail the
								// load.
								tracer.LogEvent(methodNameAndParamList, (decimal) TraceSampleEnum.DiagL1, 
									String.Format("Unknown property for task with id '{0}': '{1}'.",taskID,key), TraceLevelEnum.Warning);
							}
							break;
					}
				}			
			}

			// This check runs after the loop, because a required row may be absent altogether, and
			// assertPropertyValue only sees rows that exist.
			checkAllPropertiesSet();
		}

		/// <summary>
		/// Checks to see if all properties are set for the ActiveX task
		/// </summary>
		private void checkAllPropertiesSet()
		{
			string s = string.Empty;

			try
			{				
				// A null field throws NullReferenceException. The catch treats that the same as an
				// empty value.
				if (activexLanguage.Length == 0)
				{
					s += "ActiveXScriptLanguage" + ",";
				}
			}
			catch
			{
				s += "ActiveXScriptLanguage" + ",";
			}

			try
			{
				if (activexScript.Length == 0)
				{
					s += "ActiveXScript" + ",";
				}
			}
			catch
			{
				s += "ActiveXScript" + ",";
			}
			
			// For example, if both properties are missing the message is
			// "ActiveXScriptLanguage,ActiveXScript property is missing or empty for task id: 7".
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
