/*
 * Keeps a registry of services read from XML configuration and hands out instances by service type
 * and optional id. Initialize reads the singleton/service and multiinstance/service elements into
 * descriptors, each holding the element, its id and its reported type. FindService later matches
 * descriptors in that order and builds objects from the stored elements through the kept
 * XmlConfig. Singletons are built on first request and cached, while multi-instance services are
 * rebuilt on every lookup. A shared instance is built lazily from the static Config, which must be
 * set before Instance is first read.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using RALLAVIO.Configuration;
using RALLAVIO.Common;


namespace RALLAVIO.ServiceManagement
{
    public class ServiceManager : IConfigurationObject
    {
        public ServiceManager()
        { }

        /// <summary>
        /// A reference to the file containing the configuration for the service manager section
        /// is set through this static property (it is an XmlConfig object)
        /// </summary>
        public static XmlConfig Config;
        /// <summary>
        /// Kept by Initialize so that FindService can build services from their stored elements
        /// later; it is null until Initialize runs, but until then both descriptor lists are still
        /// empty, so no lookup reaches it.
        /// </summary>
        protected XmlConfig init;
        protected virtual void CustomInitialize(IService service)
        {
        }

        /// <summary>
        /// Filled in configuration order by Initialize and never cleared, so calling Initialize
        /// twice registers each element again.
        /// </summary>
        protected List<ServiceDescriptor> singletonServices = new List<ServiceDescriptor>();
        protected List<ServiceDescriptor> multiInstanceServices = new List<ServiceDescriptor>();

        /// <summary>
        /// Returns every service whose recorded ServiceType equals type exactly, so a subclass or
        /// an implemented interface does not match. Singletons come first, then multi-instance
        /// ones, each group in configuration order; an empty list means no match.
        /// </summary>
        protected List<IService> FindService(Type type)
        {
            List<IService> result = new List<IService>();

            for (int i = 0; i < singletonServices.Count; i++)
            {
                if (singletonServices[i].ServiceType.Equals(type))
                {
                    if (singletonServices[i].Service == null)
                    {
                        singletonServices[i].Service = init.GetObject<IService>(singletonServices[i].Node);
                        singletonServices[i].Service.ServiceManager = this;
                    }
                    result.Add(singletonServices[i].Service);
                }
            }

            for (int i = 0; i < multiInstanceServices.Count; i++)
            {
                if (multiInstanceServices[i].ServiceType.Equals(type))
                {
                    // Multi-instance services are never cached: each lookup builds a new object,
                    // so two calls return different instances.
                    IService service = init.GetObject<IService>(multiInstanceServices[i].Node);
                    // A singleton gets the back reference once, when it is built.
                    service.ServiceManager = this;
                    result.Add(service);
                }
            }
            return result;
        }

        /// <summary>
        /// Same as the type-only lookup, but the id must also match ordinally; elements without an
        /// id attribute were stored with string.Empty as their id, so only a serviceId of
        /// string.Empty finds them.
        /// </summary>
        protected List<IService> FindService(Type type, string serviceId)
        {
            List<IService> result = new List<IService>();

            for (int i = 0; i < singletonServices.Count; i++)
            {
                if (singletonServices[i].ServiceType.Equals(type) && singletonServices[i].ServiceId == serviceId)
                {
                    if (singletonServices[i].Service == null)
                    {
                        singletonServices[i].Service = init.GetObject<IService>(singletonServices[i].Node);
                        singletonServices[i].Service.ServiceManager = this;
                    }
                    result.Add(singletonServices[i].Service);
                }
            }

            for (int i = 0; i < multiInstanceServices.Count; i++)
            {
                if (multiInstanceServices[i].ServiceType.Equals(type) && multiInstanceServices[i].ServiceId == serviceId)
                {
                    IService service = init.GetObject<IService>(multiInstanceServices[i].Node);
                    service.ServiceManager = this;
                    result.Add(service);
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the first instance of a service type
        /// </summary>
        public virtual T GetService<T>()
        {
            List<IService> services = FindService(typeof(T));
            // Because singletons come first in the list, a matching singleton wins over a matching
            // multi-instance service; no match throws instead of returning a default.
            if (services.Count > 0)
            {
                return (T)services[0];
            }
            else
            {
                throw new ServiceNotFoundException(typeof(T));
            }
        }

        public virtual T GetService<T>(string serviceId)
        {
            List<IService> services = FindService(typeof(T), serviceId);
            if (services.Count > 0)
            {
                return (T)services[0];
            }
            else
            {
                throw new ServiceNotFoundException(typeof(T), serviceId);
            }
        }

        /// <summary>
        /// Returns an empty list rather than throwing when nothing matches; any multi-instance
        /// entries in the result are new objects on each call.
        /// </summary>
        public virtual List<T> GetServices<T>(string serviceId)
        {
            List<IService> services = FindService(typeof(T), serviceId);
            List<T> result = new List<T>();

            for (int i = 0; i < services.Count; i++)
            {
                result.Add((T)services[i]);
            }

            return result;
        }


        public virtual List<T> GetServices<T>()
        {
            List<IService> services = FindService(typeof(T));
            List<T> result = new List<T>();

            for (int i = 0; i < services.Count; i++)
            {
                result.Add((T)services[i]);
            }

            return result;
        }



        // There is only one instance of ServiceManager (singleton)
        private static ServiceManager instance = null;
        /// <summary>
        /// On first read, builds the manager from the /configuration/service_manager node of
        /// Config. Assigning null through the setter makes the next read build a fresh manager, and
        /// assigning any other manager replaces the shared one.
        /// </summary>
        public static ServiceManager Instance
        {
            get
            {
                if (instance == null)
                {
                    if (ServiceManager.Config != null)
                    {
                        ServiceManager manager = new ServiceManager();
                        XmlNode node = ServiceManager.Config.GetNode("/configuration/service_manager");
                        XmlConfig init = new XmlConfig((XmlElement)node);
                        manager.Initialize(init);
                        instance = manager;
                    }
                    else
                    {
                        throw new ApplicationException("The 'Config' property of ServiceManager must be set");
                    }

                }

                return instance;
            }
            set
            {
                instance = value;
            }
        }


        public string Id { get; set; }

        protected void Initialize(XmlConfig init)
        {
            this.init = init;
            // register all configured services

            XmlNodeList nodes = init.GetNodes("singleton/service");
            foreach (XmlElement node in nodes)
            {
                // This object is built only to read its ServiceType and is not kept; the instance
                // handed out later is built again from the same element in FindService.
                IService service = (IService)ObjectFactory.CreateObject(node);
                string serviceId = string.Empty;
                if (node.HasAttribute("id"))
                {
                    serviceId = node.GetAttribute("id");
                }
                ServiceDescriptor item = new ServiceDescriptor();
                item.Node = node;
                item.ServiceType = service.ServiceType;
                item.ServiceId = serviceId;
                singletonServices.Add(item);
            }

            nodes = init.GetNodes("multiinstance/service");
            foreach (XmlElement node in nodes)
            {
                IService service = (IService)ObjectFactory.CreateObject(node);
                string serviceId = string.Empty;
                if (node.HasAttribute("id"))
                {
                    serviceId = node.GetAttribute("id");
                }
                ServiceDescriptor item = new ServiceDescriptor();
                item.Node = node;
                item.ServiceType = service.ServiceType;
                item.ServiceId = serviceId;
                multiInstanceServices.Add(item);
            }
        }



        #region IConfigurationObject Members

        /// <summary>
        /// Configure the service manager
        /// </summary>
        public void Initialize(XmlElement initialization_section)
        {
            // Wraps the element in an XmlConfig and runs the same registration that the lazy
            // Instance getter uses.
            XmlConfig config = new XmlConfig(initialization_section);
            Initialize(config);
        }

        #endregion

    } // class ServiceManager
}
