/*
 * Saves and loads whole object graphs with one shared BinaryFormatter, either to a named file or
 * to a stream the caller supplies.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for FilePersistence.
	/// </summary>
	public class FilePersistence
	{
		static protected BinaryFormatter m_formatter = new BinaryFormatter();

		public static void Save(object obj, string sFile)
		{
			// File.Create replaces any existing file of that name before writing.
			using(FileStream fout = File.Create(sFile))
			{
                m_formatter.Serialize(fout, obj);
			}
		}

        public static void Save(object obj, Stream stream)
        {
            m_formatter.Serialize(stream, obj);
        }

        public static object Load(string sFile, object default_object)
		{
			// A missing file is not an error: the caller's default_object comes back unchanged.
			if (File.Exists(sFile))
			{				
				using(FileStream fin = File.OpenRead(sFile))
				{
                    return m_formatter.Deserialize(fin);
				}
			}

			return default_object;
		}

        public static object Load(Stream stream)
        {
            return m_formatter.Deserialize(stream);
        }
    }
}
