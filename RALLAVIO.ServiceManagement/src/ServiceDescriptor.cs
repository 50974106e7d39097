/*
 * Holds one configured service entry: the XML element the service is built from, its id and
 * reported type, and, for singletons, the cached instance once it has been built.
 */
using System;
using System.Xml;

namespace RALLAVIO.ServiceManagement
{
    public class ServiceDescriptor
    {
        public ServiceDescriptor()
        {
            Service = null;
        }

        public string ServiceId
        {
            get;
            set;
        }

        public Type ServiceType
        {
            get;
            set;
        }

        public XmlElement Node
        {
            get;
            set;
        }


        public IService Service
        {
            get;
            set;
        }
    }
}
