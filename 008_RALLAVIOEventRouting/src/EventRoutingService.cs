using System;
using System.Collections.Generic;
using System.Text;
using RALLAVIO.Configuration;
using RALLAVIO.ServiceManagement;
using System.Xml;

namespace RALLAVIO.EventRouting
{
    /// <summary>
    /// Hub keyed by event name; handlers receive the published arguments as an object array.
    /// </summary>
    public class EventRoutingService : IService, IConfigurationObject
    {
        protected Type type;

        private static EventRoutingService service;

        /// <summary>
        /// Outer key is the event name; inner key is the handler's method metadata token.
        /// </summary>
        protected Dictionary<string, Dictionary<int, EventHandler>> events
            = new Dictionary<string, Dictionary<int, EventHandler>>();

        public EventRoutingService()
        {
            type = typeof(EventRoutingService);
        }

        /// <summary>
        /// Lazily creates one shared hub on first read; the setter can replace it, and setting null
        /// makes the next read create a fresh hub.
        /// </summary>
        public static EventRoutingService Instance
        {
            get
            {
                if (service == null)
                {
                    service = new EventRoutingService();
                }

                return service;
            }
            set
            {
                service = value;
            }
        }

        public void Subscribe(string eventName, EventHandler delegateInstance)
        {
            Dictionary<int, EventHandler> handlers = null;

            if (!events.ContainsKey(eventName))
            {
                handlers = new Dictionary<int, EventHandler>();
                events[eventName] = handlers;
            }
            else
            {
                handlers = events[eventName];
            }

            // Keyed by method token, so a second delegate for the same method on another target is
            // ignored, not added.
            if (!handlers.ContainsKey(delegateInstance.Method.MetadataToken))
            {
                handlers[delegateInstance.Method.MetadataToken] = delegateInstance;
            }	

        }

        /// <summary>
        /// Matches by method token only, so it removes whichever delegate for that method was
        /// stored, whatever its target.
        /// </summary>
        public void Unsubscribe(string eventName, EventHandler delegateInstance)
        {
            Dictionary<int, EventHandler> handlers = null;
 
            if (events.ContainsKey(eventName))
            {
                handlers = events[eventName];

                if (handlers != null && 
                    handlers.ContainsKey(delegateInstance.Method.MetadataToken))
                {
                    handlers.Remove(delegateInstance.Method.MetadataToken );
                }
            }

        }

        public delegate void EventHandler(params object[] args);

        /// <summary>
        /// Does nothing for a name with no subscribers; every handler gets the same args array, so
        /// changes one handler makes are seen by later ones.
        /// </summary>
        public void Publish(string eventName, params object[] args)
        {
            if(events.ContainsKey(eventName))
                if (events.ContainsKey(eventName))
                {
                    Dictionary<int, EventHandler> handlers = events[eventName];
                    if (handlers != null)
                    {
                        // Subscribing or unsubscribing under this name from inside a handler
                        // changes the dictionary and makes enumeration throw.
                        foreach (int key in handlers.Keys)
                        {
                            handlers[key](args);
                        }
                    }
                }
        }

        #region IService & IConfigurationObject
        public ServiceManager ServiceManager { get; set; }

        public string ServiceId
        {
            get { return Id; }
        }

        public Type ServiceType
        {
            get { return type; }
        }
        public string Id { get; set; }

        public void Initialize(System.Xml.XmlElement initialization_section)
        {
            XmlConfig cnfg = new XmlConfig(initialization_section);

            // Reads the id attribute of the configuration element.
            Id = cnfg.GetString("@id");
        }
        #endregion
    }
}
