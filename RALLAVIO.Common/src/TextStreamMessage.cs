using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Soap;
using System.Text.RegularExpressions;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Self-serializing text streamable message object
	/// </summary>
	[Serializable]
		public abstract class TextStreamMessage<T>
	{
		static protected char[] white_space = new char[5]{'\t', '\n', '\v', '\f', '\r' };

		public void Send(TextWriter tw)
		{
			TextStreamMessage<TextStreamMessage<T>>.SendMessage(tw, this);
		}

		public static void SendMessage(TextWriter tw, T msg)
		{
			lock (tw)
			{
				tw.WriteLine(SoapSerialize(msg));
			}
		}

		public static T ReceiveMessage(TextReader tr)
		{
			string msg = tr.ReadLine();

			if (msg != null)
			{
				return (T) SoapDeSerialize(msg);
			}
			else
			{
				return default(T);
			}
		}

		public static string SoapSerialize(object data)
		{
			 // create formatter to serailize the message
			IFormatter serializer = new SoapFormatter();

			// prepare to serialize the message to memory
			using (MemoryStream stream = new MemoryStream())
			{
				// serialize the message
				serializer.Serialize(stream, data);

				// seek to the first byte in the stream
				stream.Seek(0, System.IO.SeekOrigin.Begin);

				// read the message from the stream
				TextReader tr = new StreamReader(stream);
				string xml = tr.ReadToEnd();

				// keep the message on one line: drop the line breaks between elements and write the
				// control characters of the data as character references
				xml = Regex.Replace(xml, ">\r?\n *<", "><");
				foreach(char c in white_space)
				{
					xml = xml.Replace(c.ToString(), "&#" + (int)c + ";");
				}

				return xml;
			}
		}

		public static object SoapDeSerialize(string data)
		{
			// create formatter to serailize the message
			SoapFormatter deserializer = new SoapFormatter();
			deserializer.FilterLevel = TypeFilterLevel.Low;

			// prepare to serialize the message to memory
			using (MemoryStream stream = new MemoryStream())
			{
				//save the string into the stream
				TextWriter tr = new StreamWriter(stream);

				tr.Write(data);
				tr.Flush();

				// seek to the first byte in the stream
				stream.Seek(0, System.IO.SeekOrigin.Begin);
				return deserializer.Deserialize(stream);
			}
		}
	}
}
