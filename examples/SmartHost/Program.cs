using System;
using RALLAVIO.Common;
using RALLAVIO.Configuration;
using RALLAVIO.EventRouting;
using RALLAVIO.Logging;
using RALLAVIO.ServiceManagement;
using RALLAVIO.SmartClient;

namespace SmartHost
{
	/// <summary>
	/// Example host program: configures Log, brings itself up to date through the smart client,
	/// gets a service through the ServiceManager and writes a log line. All of it is set up in
	/// SmartHost.xml beside the program.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			new InstallationDirectory().SetAsCurrentDir();
			Log.Configure("SmartHost.xml", "/configuration/logging");
			SmartClientController.DownloadAndUpdate(args, "SmartHost.xml", "/configuration/smart_client", Log.proxy);

			ServiceManager.Config = new XmlConfig("SmartHost.xml");
			EventBus bus = ServiceManager.Instance.GetService<EventBus>();
			Log.InfoCategory.WriteMessage("SmartHost ran with service {0} and arguments: {1}", new Location("SmartHost.Program.Main"), bus.ServiceId, string.Join(" ", args));
		}
	}
}
