/*
 * Base for messages exchanged one per text line, for example over a pipe. Send writes a message as
 * SOAP text flattened to a single line, and Receive reads one line and turns it back into a
 * message. The flattening in SoapSerialize is what lets ReadLine in Receive return exactly one
 * whole message.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for UnnamedPipeMessage.
	/// </summary>
	[Serializable]
	public abstract class UnnamedPipeMessage
	{
		protected string taskId;
		public UnnamedPipeMessage()
		{
			taskId = null;
		}

		public UnnamedPipeMessage(string taskId)
		{
			this.taskId = taskId;
		}

		public string TaskId
		{
			get { return taskId; }
			set { taskId = value; }
		}

		public static void Send(TextWriter tw, UnnamedPipeMessage msg)
		{
			tw.WriteLine(UnnamedPipeMessage.SoapSerialize(msg));
		}

		public static UnnamedPipeMessage Receive(TextReader tr)
		{
			string input = tr.ReadLine();
			// ReadLine returns null at end of stream, and Receive passes that on as null rather
			// than a message.
			if (input != null)
			{
				return (UnnamedPipeMessage)UnnamedPipeMessage.SoapDeSerialize(input);				
			}
			else
			{
				return null;
			}
		}

		public static string SoapSerialize(object data)
		{
			System.Runtime.Serialization.IFormatter formatter = 
				new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();

			using (MemoryStream ms = new MemoryStream())
			{
				formatter.Serialize(ms, data);
			
				ms.Seek(0,System.IO.SeekOrigin.Begin);

				TextReader tr = new StreamReader(ms);

				string line = tr.ReadToEnd();

				// one line: no line breaks between elements, control characters of the data as
				// character references
				line = Regex.Replace(line, ">\r?\n *<", "><");
				// Control characters left in text content become character references: a tab turns
				// into "&#9;" and a newline into "&#10;". The XML parser reads these back as the
				// original characters when the message is deserialized.
				foreach (char c in white_space)
				{
					line = line.Replace(c.ToString(), "&#" + (int)c + ";");
				}

				return line;
			}
		}

		public static object SoapDeSerialize(string data)
		{
			System.Runtime.Serialization.IFormatter formatter = 
				new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();

			using (MemoryStream ms = new MemoryStream())
			{
				TextWriter tw = new StreamWriter(ms);

				tw.Write(data);
				tw.Flush();

				ms.Seek(0, System.IO.SeekOrigin.Begin);

				return formatter.Deserialize(ms);
			}
		}
		protected static char[] white_space = 
			new char[]{'\t', '\n', '\v', '\f', '\r'};
	}
}
