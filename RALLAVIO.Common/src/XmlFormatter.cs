/*
 * Reformats an XML string with indentation, four spaces by default, by loading it into an
 * XmlDocument and saving it through an indenting writer into memory, then decoding the UTF-8 bytes
 * back to a string.
 */
using System.IO;
using System.Xml;
using System.Text;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for XmlFormatter.
	/// </summary>
	public class XmlFormatter
	{
        public static string Format(string sXml)
        {
            return Format(sXml, 4, ' ');
        }

		public static string Format(string sXml, int nIndent, char chIndentChar)
		{
			XmlDocument doc = new XmlDocument();
			// A null resolver keeps loading from fetching external DTDs or entities.
			doc.XmlResolver = null;
			// Malformed input throws XmlException here.
			doc.LoadXml(sXml);

			MemoryStream ms = new MemoryStream();
			XmlTextWriter writer=null;

			try
			{
				// Create a UTF-8 encoding (without a BOM)
				UTF8Encoding enc = new UTF8Encoding();
				writer = new XmlTextWriter(ms, enc);
				writer.Namespaces=true;
				writer.Formatting = System.Xml.Formatting.Indented;
				writer.Indentation = nIndent;
				writer.IndentChar = chIndentChar;

				doc.Save(writer);
				ms.Seek(0, System.IO.SeekOrigin.Begin);
		
				byte[] buff = new byte[ms.Length];
				ms.Read(buff, 0, buff.Length);
				return enc.GetString(buff);
			} 
			finally
			{
                writer.Close();
			}
		}
	}
}
