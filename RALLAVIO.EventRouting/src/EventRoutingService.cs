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
        /// Outer key is the event name; inner key is the handler delegate (its method and target).
        /// </summary>
        protected Dictionary<string, Dictionary<EventHandler, EventHandler>> events
            = new Dictionary<string, Dictionary<EventHandler, EventHandler>>();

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
            Dictionary<EventHandler, EventHandler> handlers = null;

            if (!events.ContainsKey(eventName))
            {
                handlers = new Dictionary<EventHandler, EventHandler>();
                events[eventName] = handlers;
            }
            else
            {
                handlers = events[eventName];
            }

            // Keyed by the delegate, so the same method on another target is a handler of its own,
            // and subscribing the same one twice adds it once.
            if (!handlers.ContainsKey(delegateInstance))
            {
                handlers[delegateInstance] = delegateInstance;
            }	

        }

        /// <summary>
        /// Removes the delegate with the same method and target.
        /// </summary>
        public void Unsubscribe(string eventName, EventHandler delegateInstance)
        {
            Dictionary<EventHandler, EventHandler> handlers = null;
 
            if (events.ContainsKey(eventName))
            {
                handlers = events[eventName];

                if (handlers != null && 
                    handlers.ContainsKey(delegateInstance))
                {
                    handlers.Remove(delegateInstance );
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
            if (events.ContainsKey(eventName))
            {
                Dictionary<EventHandler, EventHandler> handlers = events[eventName];
                if (handlers != null)
                {
                    // The loop runs over a copy of the handlers, so a handler may subscribe or
                    // unsubscribe under this name; the change counts from the next publish.
                    foreach (EventHandler handler in new List<EventHandler>(handlers.Keys))
                    {
                        handler(args);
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
            XmlConfig config = new XmlConfig(initialization_section);

            // Reads the id attribute of the configuration element.
            Id = config.GetString("@id");
        }
        #endregion
    }
}
