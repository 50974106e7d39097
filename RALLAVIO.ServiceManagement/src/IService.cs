/*
 * Contract for managed services: a type and an id used for lookup, plus a back reference to the
 * manager.
 */
using System;

namespace RALLAVIO.ServiceManagement
{
    public interface IService
    {
        ServiceManager ServiceManager { get; set; }
        string ServiceId { get; }
        Type ServiceType { get; }
    }
}
