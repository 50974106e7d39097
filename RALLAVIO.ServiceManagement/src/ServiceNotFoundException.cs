/*
 * Exception thrown when a service lookup finds no match, carrying the requested type and, for
 * lookups by id, the id.
 */
using System;

namespace RALLAVIO.ServiceManagement
{
    public class ServiceNotFoundException : Exception
    {
        public ServiceNotFoundException(Type serviceType)
            : base(string.Format("{0} service not found", serviceType))
        {
            ServiceType = serviceType;
            // A null ServiceId marks a lookup by type only; for example, a type Ns.Foo gives the
            // message "Ns.Foo service not found".
            ServiceId = null;
        }

        public ServiceNotFoundException(Type serviceType, string serviceId)
            : base(string.Format("{0} service with the id \"{1}\" not found", serviceType, serviceId))
        {
            ServiceType = serviceType;
            ServiceId = serviceId;
        }

        public Type ServiceType
        {
            get;
            set;
        }

        public string ServiceId
        {
            get;
            set;
        }
    }
}
