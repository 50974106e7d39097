using System.Xml;

namespace RALLAVIO.Data
{
	/// <summary>
	/// Called once by DbFactory on every new database object, and it must succeed before the object
	/// is used.
	/// </summary>
	public interface IDbInitializer {
		/// <summary>
		/// The section holds a connection_string element whose parameter children carry the
		/// connection settings.
		/// </summary>
		void Initialize(XmlElement configuration_section);
	}
}
