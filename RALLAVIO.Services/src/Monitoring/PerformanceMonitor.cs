/*
 * Empty abstract base type that declares only a parameterless constructor.
 */
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.Services.Monitoring
{
	public abstract class PerformanceMonitor
	{
		public PerformanceMonitor()
		{
		}
	}
}
