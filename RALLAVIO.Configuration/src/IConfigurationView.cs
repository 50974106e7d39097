/*
 * Contract for a configuration screen that is initialized from an XML node and has show and close
 * callbacks.
 */
using System.Xml;

namespace RALLAVIO.Configuration
{
    public interface IConfigurationView
    {
		void Init(XmlNode n);
        void OnShow();
        void OnClose();
    }
}
