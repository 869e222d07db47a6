// Stand-in for Windows message queuing (System.Messaging): each queue is a folder under queues/ in
// the working directory, named by the last part of its path (MACHINE\private$\Name -> queues/Name),
// so every process on this machine finds the same queue. A message is one file, written under a
// temporary name and then renamed to <ticks>-<id>.msg, so a reader never sees half of one; the oldest
// is taken by renaming it, so two receivers never get the same message. The body is UTF-8 text.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace System.Messaging
{
	/// <summary>
	/// A message queue on this machine.
	/// </summary>
	public class MessageQueue : IDisposable
	{
		private const string rootFolder = "queues";
		private const string messageExtension = ".msg";
		private const int pollMilliseconds = 50;

		private readonly string path;
		private ActiveXMessageFormatter formatter = new ActiveXMessageFormatter();

		public MessageQueue(string path) : this(path, false)
		{
		}

		public MessageQueue(string path, bool sharedModeDenyReceive)
		{
			this.path = path;
		}

		#region Queues
		public static bool Exists(string path)
		{
			return Directory.Exists(folderOf(path));
		}

		public static MessageQueue Create(string path, bool transactional)
		{
			Directory.CreateDirectory(folderOf(path));
			return new MessageQueue(path);
		}

		/// <summary>
		/// The queue's path without the machine name.
		/// </summary>
		public string QueueName
		{
			get { return path.Substring(path.IndexOfAny(new char[] { '\\', '/' }) + 1); }
		}

		public bool CanRead
		{
			get { return Exists(path); }
		}

		public ActiveXMessageFormatter Formatter
		{
			get { return formatter; }
			set { formatter = value; }
		}

		/// <summary>
		/// Removes every message from the queue.
		/// </summary>
		public void Purge()
		{
			foreach (string file in messageFiles())
			{
				File.Delete(file);
			}
		}

		public void Close()
		{
		}

		public void Dispose()
		{
		}
		#endregion

		#region Messages
		/// <summary>
		/// Puts a message on the queue.
		/// </summary>
		public void Send(object body, MessageQueueTransactionType transactionType)
		{
			string folder = existingFolder();
			string name = DateTime.UtcNow.Ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N");
			string temporary = Path.Combine(folder, name + ".tmp");
			try
			{
				File.WriteAllBytes(temporary, formatter.Write(body));
				File.Move(temporary, Path.Combine(folder, name + messageExtension));
			}
			catch (UnauthorizedAccessException e)
			{
				throw new MessageQueueException(MessageQueueErrorCode.AccessDenied, e.Message);
			}
		}

		/// <summary>
		/// Takes the oldest message, waiting up to the timeout for one to arrive.
		/// </summary>
		public Message Receive(TimeSpan timeout, MessageQueueTransactionType transactionType)
		{
			DateTime deadline = DateTime.UtcNow + timeout;
			while (true)
			{
				foreach (string file in messageFiles())
				{
					string taken = file + "." + Guid.NewGuid().ToString("N");
					try
					{
						File.Move(file, taken);
					}
					catch (FileNotFoundException)
					{
						// Another receiver took it first.
						continue;
					}
					catch (UnauthorizedAccessException e)
					{
						throw new MessageQueueException(MessageQueueErrorCode.AccessDenied, e.Message);
					}
					byte[] data = File.ReadAllBytes(taken);
					File.Delete(taken);
					return new Message(formatter.Read(data));
				}

				if (DateTime.UtcNow >= deadline)
				{
					throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired.");
				}
				Thread.Sleep(pollMilliseconds);
			}
		}

		private string[] messageFiles()
		{
			string[] files = Directory.GetFiles(existingFolder(), "*" + messageExtension);
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}

		private string existingFolder()
		{
			string folder = folderOf(path);
			if (!Directory.Exists(folder))
			{
				throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "The queue '" + path + "' does not exist.");
			}
			return folder;
		}

		private static string folderOf(string path)
		{
			return Path.Combine(Directory.GetCurrentDirectory(), rootFolder, path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1));
		}
		#endregion
	}

	/// <summary>
	/// A message taken from a queue.
	/// </summary>
	public class Message : IDisposable
	{
		private readonly object body;

		internal Message(object body)
		{
			this.body = body;
		}

		public object Body
		{
			get { return body; }
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Writes a message's body as text and reads it back.
	/// </summary>
	public class ActiveXMessageFormatter
	{
		internal byte[] Write(object body)
		{
			return Encoding.UTF8.GetBytes(Convert.ToString(body));
		}

		internal object Read(byte[] data)
		{
			return Encoding.UTF8.GetString(data);
		}
	}

	public enum MessageQueueTransactionType
	{
		Single
	}

	public enum MessageQueueErrorCode
	{
		AccessDenied,
		IOTimeout,
		QueueNotFound
	}

	/// <summary>
	/// A failure of a queue operation.
	/// </summary>
	public class MessageQueueException : Exception
	{
		private readonly MessageQueueErrorCode errorCode;

		public MessageQueueException(MessageQueueErrorCode errorCode, string message) : base(message)
		{
			this.errorCode = errorCode;
		}

		public MessageQueueErrorCode MessageQueueErrorCode
		{
			get { return errorCode; }
		}
	}
}
