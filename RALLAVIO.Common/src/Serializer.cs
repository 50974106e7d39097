/*
 * Converts objects to and from a byte array with BinaryFormatter, and to and from a string with
 * SoapFormatter, all in memory. The Binary* methods only forward to Serialize and DeSerialize.
 */
using System.IO;


namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for Serializer.
	/// </summary>
	public class Serializer
	{
		// binary serializers
		public static byte[] BinarySerialize(object data)
		{
			return Serialize(data);
		}
		
		public static byte[] Serialize(object data)
		{
			System.Runtime.Serialization.IFormatter formatter = 
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

			using(MemoryStream ms = new MemoryStream())
			{
				formatter.Serialize(ms, data);

				// After writing, the position sits at the end, so it returns to 0 before the bytes
				// are read out. ms.Length is the full serialized size.
				ms.Seek(0, System.IO.SeekOrigin.Begin);

				byte [] bytes = new byte[ms.Length];

				ms.Read(bytes, 0, bytes.Length);

				return bytes;
			}
		}

		// binary de-serializers
		public static object BinaryDeSerialize(byte [] data)
		{
			return DeSerialize(data);
		}

		public static object DeSerialize(byte [] data)
		{
			System.Runtime.Serialization.IFormatter formatter = 
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

			using(MemoryStream ms = new MemoryStream())
			{
				ms.Write(data, 0,data.Length);
				// Copying the bytes in leaves the position at the end, so the seek is needed
				// before Deserialize can read from the start.
				ms.Seek(0, System.IO.SeekOrigin.Begin);

				return formatter.Deserialize(ms);
			}
		}

		// XML or Soap serializers
		public static string SoapSerialize(object data)
		{
			System.Runtime.Serialization.IFormatter formatter = 
				new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();

			using (MemoryStream ms = new MemoryStream())
			{
				formatter.Serialize(ms, data);
			
				ms.Seek(0,System.IO.SeekOrigin.Begin);

				// StreamReader decodes the formatter's bytes as UTF-8 unless a byte order mark
				// says otherwise.
				TextReader tr = new StreamReader(ms);

				return tr.ReadToEnd();
			}
		}

		// XML | Soap de-serializers
		public static object SoapDeSerialize(string data)
		{
			System.Runtime.Serialization.IFormatter formatter = 
				new System.Runtime.Serialization.Formatters.Soap.SoapFormatter();

			using (MemoryStream ms = new MemoryStream())
			{
				TextWriter tw = new StreamWriter(ms);

				tw.Write(data);
				// Flush pushes the writer's buffered characters into the stream; without it the
				// formatter would read an empty or truncated stream.
				tw.Flush();

				ms.Seek(0, System.IO.SeekOrigin.Begin);

				return formatter.Deserialize(ms);
			}
		}
	}
}
