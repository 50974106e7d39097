/*
 * Pairs a log target with its location filter; BaseLog passes a null filter when a target takes
 * everything.
 */
using RALLAVIO.Configuration;

namespace RALLAVIO.Logging
{
	public class LogTargetReference
	{
		public LogTargetReference()
		{
			Target = null;
			LocationFilter = null;
		}

		public LogTargetReference( ILogTarget target, ILocationFilter filter)
		{
			Target = target;
			LocationFilter = filter;
		}

		public ILogTarget Target;
		public ILocationFilter LocationFilter;
	}
}
