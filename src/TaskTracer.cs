/*
 * Records the timings of one task run and writes them as a task history row through the
 * dbo.CreateTaskHistory stored procedure. Callers set TaskID, call SetTaskCalled when the run
 * begins and SetStart when the task reports that it has started, then call CreateTaskHistoryEntry
 * with the outcome. The procedure's output parameter gives the new row's ID, which is returned.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Torleren.Historian.Utilities;

namespace Torleren.Historian.TaskManager
{
	[Serializable]
	internal class TaskTracer
	{
		/// <summary>
		/// Read once when the instance is built; each history write opens a new connection from
		/// this string.
		/// </summary>
		string connectionString = DataAccess.GetConnectionString();
		int taskID;
		int taskHistoryID;
		DateTime taskCalled;
		DateTime executionStart;
		DateTime executionEnd;

		public TaskTracer()
		{
			taskID = 0;
		}

		public int TaskID
		{
			get {return taskID;}
			set {taskID = value;}
		}

		internal void SetTaskCalled()
		{
			// executionStart is reset to MinValue, so a start time left over from an earlier run
			// is not written for this one.
			taskCalled = DateTime.Now;
			executionStart = DateTime.MinValue;
		}

		internal void SetStart()
		{
			executionStart = DateTime.Now;
		}

		internal int CreateTaskHistoryEntry(bool success)
		{
			return CreateTaskHistoryEntry(success, null);
		}
		
		internal int CreateTaskHistoryEntry(bool success, string errorMessage)
		{
			// End time is taken when the history entry is written. The start time is written as
			// null when SetStart was not called for this run.
			executionEnd = DateTime.Now;

			try
			{
				using (SqlConnection conn = new SqlConnection(ConnectionString.RemoveProvider(connectionString)))
				{
					conn.Open();
			
					using (SqlCommand command = new SqlCommand("dbo.CreateTaskHistory", conn))
					{
						command.CommandType = CommandType.StoredProcedure;
				
						command.Parameters.AddWithValue("@taskID", taskID);
						command.Parameters.AddWithValue("@taskCalled", taskCalled);
						command.Parameters.AddWithValue("@executionStart", (executionStart == DateTime.MinValue) ? (object)DBNull.Value : executionStart);
						command.Parameters.AddWithValue("@executionEnd", executionEnd);
						command.Parameters.AddWithValue("@success", success);
						
						if (errorMessage == null)
						{
							command.Parameters.AddWithValue("@errorDescription", System.DBNull.Value);
						}
						else
						{
							command.Parameters.AddWithValue("@errorDescription", errorMessage);
						}
                        // The procedure returns the new history row ID in this output parameter.
                        // It is stored in taskHistoryID and also returned.
                        SqlParameter retParam = new SqlParameter();
				        retParam.ParameterName = "@id";
				        retParam.SqlDbType = SqlDbType.Int;
				        retParam.Size = 4;
				        retParam.Direction = ParameterDirection.Output;
				        command.Parameters.Add(retParam);	

						command.ExecuteNonQuery();
						taskHistoryID = (int)command.Parameters["@id"].Value;
					}
				}
			}
			catch(Exception ex)
			{

				// Failures are written to the Windows event log under this source name and then
				// rethrown to the caller.
				System.Diagnostics.EventLog.WriteEntry("TaskRunner.TaskTracer.CreateTaskHistoryEntry", ex.ToString());
				throw;
			}
			return taskHistoryID;
		}
	}
}
