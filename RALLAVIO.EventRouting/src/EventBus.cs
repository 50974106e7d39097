using System;
using System.Collections.Generic;
using System.Text;
using RALLAVIO.Configuration;
using RALLAVIO.ServiceManagement;
using System.Xml;

namespace RALLAVIO.EventRouting
{
    /// <summary>
    /// Hub keyed by event type; each type maps handler delegates to themselves, so one handler
    /// per method and target per type.
    /// </summary>
    public class EventBus : IService, IConfigurationObject
    {
        protected Type type;

        private static EventBus service;

        /// <summary>
        /// Outer key is the event type; inner key is the handler delegate (its method and target).
        /// </summary>
        protected Dictionary<Type, Dictionary<EventHandler, EventHandler>> events
            = new Dictionary<Type, Dictionary<EventHandler, EventHandler>>();

        public EventBus()
        {
            type = typeof(EventBus);
        }

        /// <summary>
        /// Lazily creates one shared hub on first read; the setter can replace it, and setting null
        /// makes the next read create a fresh hub.
        /// </summary>
        public static EventBus Instance
        {
            get
            {
                if (service == null)
                {
                    service = new EventBus();
                }

                return service;
            }
            set
            {
                service = value;
            }
        }


        public void Subscribe(Type eventType, EventHandler delegateInstance)
        {
            Dictionary<EventHandler, EventHandler> handlers = null;

            if (!events.ContainsKey(eventType))
            {
                handlers = new Dictionary<EventHandler, EventHandler>();
                events[eventType] = handlers;
            }
            else
            {
                handlers = events[eventType];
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
        public void Unsubscribe(Type eventType, EventHandler delegateInstance)
        {
            Dictionary<EventHandler, EventHandler> handlers = null;
 
            if (events.ContainsKey(eventType))
            {
                handlers = events[eventType];

                if (handlers != null && 
                    handlers.ContainsKey(delegateInstance))
                {
                    handlers.Remove(delegateInstance );
                }
            }

        }

        public delegate void EventHandler(IApplicationEvent ev);

        /// <summary>
        /// Does nothing when no handler was ever subscribed for the type; handlers run in
        /// dictionary key order.
        /// </summary>
        public void Publish(Type eventType, IApplicationEvent ev)
        {
            if (events.ContainsKey(eventType))
            {
                Dictionary<EventHandler, EventHandler> handlers = events[eventType];
                if (handlers != null)
                {
                    // The loop runs over a copy of the handlers, so a handler may subscribe or
                    // unsubscribe for this same type; the change counts from the next publish.
                    foreach (EventHandler handler in new List<EventHandler>(handlers.Keys))
                    {
                        handler(ev);
                    }
                }
            }
        }

        #region IService & IConfigurationObject
        public ServiceManager ServiceManager { get; set; }

        /// <summary>
        /// Empty until Initialize sets Id from the configuration.
        /// </summary>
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
