/*
 * Declares a generic event-handler delegate that takes one typed argument, and an abstract base
 * class for event argument types.
 */
#region Using Directives

using System;

#endregion

namespace RALLAVIO.EventRouting 
{
    using System;

    internal class Events
    {
        protected Type type;

        public delegate void EventHandler<EVENT_ARGUMENTS>(EVENT_ARGUMENTS evArgs);

        public void Subscribe<EVENT_ARGUMENTS>(Type eventType, EventHandler<EVENT_ARGUMENTS> delegateInstance)
        {

        }
    }

    public abstract class EventArguments
    {
        /// <summary>
        /// Protected, so only derived classes can create instances.
        /// </summary>
        protected EventArguments()
        {

        }
    }

}
