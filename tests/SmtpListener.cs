using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Torleren.Historian.TaskManager.Tests
{
	/// <summary>
	/// An SMTP server on this machine's port 25 that takes one message and keeps the conversation up to
	/// its end.
	/// </summary>
	internal sealed class SmtpListener : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
		private readonly System.Threading.Tasks.Task<string> conversation;

		public SmtpListener()
		{
			listener.Start();
			conversation = System.Threading.Tasks.Task.Run(() => converse());
		}

		/// <summary>
		/// Whether a client has connected.
		/// </summary>
		public bool Connected { get; private set; }

		/// <summary>
		/// The commands and the data that the client sent.
		/// </summary>
		public string Received()
		{
			Assert.True(conversation.Wait(TimeSpan.FromSeconds(30)), "no message arrived");
			return conversation.Result;
		}

		private string converse()
		{
			using (TcpClient client = listener.AcceptTcpClient())
			using (NetworkStream stream = client.GetStream())
			using (StreamReader reader = new StreamReader(stream, Encoding.ASCII))
			using (StreamWriter writer = new StreamWriter(stream, Encoding.ASCII))
			{
				Connected = true;
				StringBuilder received = new StringBuilder();
				writer.NewLine = "\r\n";
				writer.AutoFlush = true;
				writer.WriteLine("220 localhost ready");
				bool data = false;
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					received.AppendLine(line);
					if (data)
					{
						if (line == ".")
						{
							writer.WriteLine("250 queued");
							break;
						}
					}
					else if (line.StartsWith("DATA"))
					{
						data = true;
						writer.WriteLine("354 go ahead");
					}
					else
					{
						writer.WriteLine("250 OK");
					}
				}
				return received.ToString();
			}
		}

		public void Dispose()
		{
			listener.Stop();
		}
	}
}
