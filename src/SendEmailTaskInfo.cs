using System;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.InteropServices;

using Torleren.Historian.Utilities;
using Torleren.TorlerenSCADA.Reports.Tracing;

namespace Torleren.Historian.TaskManager
{
	/// <summary>
	/// Class encapsulating the properties for an SMPT email 
	/// </summary>
	[Guid("5930C1AE-6E84-372C-B762-87B03DB97A4C")]
	public class SendEmailTaskInfo
	{
		private string connectionString;
		private string description;
		private string smtpServer;
		private string subject;
		private string fromLine;		
		private string messageText;
		private string[] recipientsTo;
		private string[] recipientsCc;
		private string[] fileAttachments;
		private int taskID;
		private Tracer tracer;
		private string taskName;

		/// <summary>
		/// Constructor which takes the database connection string and the unique taskID
		/// </summary>
		/// <param name="connectionString">The database connection string to obtain the task properties</param>
		/// <param name="taskID">The unique ID of this task whose properties we are going to obtain</param>
		public SendEmailTaskInfo(string connectionString, int taskID)
		{
			tracer = new Tracer(this.GetType());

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
		/// The SMTP Server 
		/// </summary>
		public string SmtpServer
		{
			get
			{
				return smtpServer;
			}
		}

		/// <summary>
		/// The sender of the mail
		/// </summary>
		public string FromLine
		{
			get
			{
				return fromLine;
			}
		}

		/// <summary>
		/// The recipient of the mail, can be a list split by ; 
		/// </summary>
		public string[] RecipientTo
		{
			get
			{
				return recipientsTo;
			}
		}

		/// <summary>
		/// Recipients who will be carbon copied the mail
		/// </summary>
		public string[] RecipientCc
		{
			get
			{
				return recipientsCc;
			}
		}
		/// <summary>
		/// The subject line of the mail
		/// </summary>
		public string Subject
		{
			get
			{
				return subject;
			}
		}
		/// <summary>
		/// The body of the message
		/// </summary>
		public string MessageText
		{
			get
			{
				return messageText;
			}
		}
		/// <summary>
		/// List of files and paths that will be attached to the email which is delimited by ;
		/// </summary>
		public string[] FileAttachments
		{
			get
			{
				return fileAttachments;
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
						throw new ArgumentException("Invalid connection string");
					}

					using (SqlDataAdapter sqlDataAdapter1 = new SqlDataAdapter(query, conn))
					{
						sqlDataAdapter1.Fill(data);
					}
				}

				if (data.Rows.Count == 0)
				{
					throw new InvalidOperationException(String.Format("Task properties not found for task ID: {0}",taskID));
				}								

				// The cast throws if the joined task Name is DBNull.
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
						case "SmtpServer":
							// The SMTP server and the From line must be non-empty whenever their
							// rows exist. A missing SmtpServer row is caught later.
							assertPropertyValue(key, val);
							this.smtpServer = val;
							break;
						case "FromLine":
							assertPropertyValue(key, val);
							this.fromLine = val;
							break;
						case "ToLine":
							if (val != null && val.Trim().Length > 0)
							{
								this.recipientsTo = val.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
							}
							break;
						case "CCLine":
							if (val != null && val.Trim().Length > 0)
							{
								this.recipientsCc = val.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
							}
							break;
						case "Subject":
							this.subject = val;
							break;
						case "MessageText":
							this.messageText = val;
							break;
						case "FileAttachments":
							if (val != null && val.Trim().Length > 0)
							{
								// Attachment paths are split the same way, without empty entries.
								this.fileAttachments = val.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
							}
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
		/// Checks to see if all properties are set for the send email task
		/// </summary>
		private void checkAllPropertiesSet()
		{
			string s = string.Empty;
		
			try
			{				
				if (this.smtpServer.Length == 0)
				{
					s += "SmtpServer" + ",";
				}
			}
			catch
			{
				s += "SmtpServer" + ",";
			}

			try
			{
				// The check fails only when both To and Cc are absent; either one alone is enough.
				if ((this.recipientsCc == null && this.recipientsTo == null) ||
					((this.recipientsCc == null || this.recipientsCc.Length == 0) && 
					(this.recipientsTo == null || this.recipientsTo.Length == 0))
					)
				{
					// The names reported here are field names, not the database property names.
					s += "recipientsCc" + "," + "recipientsTo" + "," ;
				}
			}
			catch
			{
				s += "recipientsCc" + "," + "recipientsTo" + "," ;
			}			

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
