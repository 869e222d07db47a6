using System;
using System.Text.RegularExpressions;
using System.Net.Mail;
using System.IO;
using System.Runtime.InteropServices;


namespace Torleren.Historian.TaskManager
{
	using Torleren.TorlerenSCADA.Reports.Interop;
	using Torleren.TorlerenSCADA.Reports.Tracing;

	/// <summary>
	/// Class containing the implementation for the code that sends an email 
	/// with optional attachments
	/// </summary>
	[Guid("CBEBBAEA-F46E-3231-8F89-6E6E29DF977F")]
	public class SendEmailTask : Task
	{
		private int taskID = 0;
		/// <summary>
		/// These patterns only produce warnings. A mismatch is logged and the mail is still sent.
		/// </summary>
		private Regex ValidSingleEmailRegex = new Regex(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}" +
			 @"\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9: -]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$", 
			 RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private Regex ValidMultipleEmailRegex = new Regex(@"^([\w]+@([\w]+\.)+[a-zA-Z]{2,9}(\s*;" +
			@"\s*[\w]+@([\w]+\.)+[a-zA-Z]{2,9})*)$", 
			RegexOptions.IgnoreCase | RegexOptions.Compiled);
		
			

		/// <summary>
		/// Construct an send email task instance given a script control
		/// </summary>
		public SendEmailTask(ScriptControl scriptControl) : base(scriptControl)
		{			
		}

		/// <summary>
		/// Sends the email for the task with the specified id.
		/// An OnSuccess or an OnError event is raised at the completion of 
		/// the action of the task
		/// </summary>
		/// <param name="connString">The connection string of the master to get the task properties</param>
		/// <param name="taskID">The ID of the task that is being executed</param>
		public override void Execute(string connString, int taskID)
		{
			try
			{
				if (connString == null)
				{
					OnError(taskID, new ArgumentNullException("connString"));
					return;
				}
				if (connString == string.Empty)
				{
					OnError(taskID, new ArgumentException("connString can not be empty","connString"));
					return;
				}
				if (taskID <= 0)
				{
					OnError(taskID, new ArgumentException("taskID should be greater than zero","taskID"));
					return;
				}

				OnStart(taskID);

				SendEmailTaskInfo task = new SendEmailTaskInfo(connString,taskID);				
				this.taskID = taskID;

				// Create the message.
				// Disposed when the try block is left, sent or not, which closes the attached files.
				using MailMessage message = new MailMessage();

				if (task.FromLine != null && task.FromLine.Length > 0)
				{
					if (!ValidSingleEmailRegex.IsMatch(task.FromLine))
					{
						tracer.LogEvent("Execute", (decimal) TraceSampleEnum.DiagL1, 
							String.Format("Warning: 'From' email address may be invalid for task with id '{0}': '{1}'.",this.taskID,task.FromLine), TraceLevelEnum.Warning);
					}
					// MailAddress throws FormatException on an address it cannot parse. The outer
					// catch reports that as the task's error.
					message.From = new MailAddress(task.FromLine);
				}
				if (task.RecipientTo != null)
				{
					// The entries are rejoined with ';' so the whole list can be tested against
					// either the single-address or the multiple-address pattern.
					string toLines = String.Join(";", task.RecipientTo);
					if (!ValidSingleEmailRegex.IsMatch(toLines) && !ValidMultipleEmailRegex.IsMatch(toLines))
					{
						tracer.LogEvent("Execute", (decimal) TraceSampleEnum.DiagL1, 
							String.Format("Warning: 'To' email address may be invalid for task with id '{0}': '{1}'.",this.taskID,toLines), TraceLevelEnum.Warning);
					}
					foreach (string toline in task.RecipientTo)
					{
						// MailAddressCollection.Add parses each entry; empty entries were dropped
						// when the line was split.
						message.To.Add(toline);
					}
				}
				if (task.RecipientCc != null)
				{
					string ccLines = String.Join(";", task.RecipientCc);
					if (!ValidSingleEmailRegex.IsMatch(ccLines) && !ValidMultipleEmailRegex.IsMatch(ccLines))
					{
						tracer.LogEvent("Execute", (decimal) TraceSampleEnum.DiagL1, 
							String.Format("Warning: 'Cc' email address may be invalid for task with id '{0}': '{1}'.",this.taskID,ccLines), TraceLevelEnum.Warning);
					}
					foreach (string ccLine in task.RecipientCc)
					{
						message.CC.Add(ccLine);
					}
				}
				if (task.Subject != null && task.Subject.Length > 0)
				{
					message.Subject = task.Subject;
				}

				if (task.MessageText != null && task.MessageText.Length > 0)
				{
					message.Body = task.MessageText;
				}

				if (task.FileAttachments != null && task.FileAttachments.Length > 0)
				{
					foreach (string attachment in task.FileAttachments)
					{
						// Any single missing file aborts the whole send before the SMTP server is
						// contacted.
						if (File.Exists(attachment))
						{
							message.Attachments.Add(new Attachment(attachment));	
						}
						else
						{
							throw new FileNotFoundException("Attachment not found", attachment);
						}
					}
				}

				// Send the message.
				using SmtpClient client = new SmtpClient(task.SmtpServer);
				client.Send(message);

				OnSuccess(taskID);
			}
			catch (Exception ex)
			{
				base.OnError(taskID, ex);
			}
		}
	}
}
