/*
 * Tests four services through their public calls: a file-backed persistent store built from an XML
 * configuration, the ServiceManager that builds singleton and multi-instance services from its
 * configuration, the type-keyed EventBus and the name-keyed EventRoutingService. Each test writes
 * its configuration into a TempDir, which is deleted afterwards. Saved and Listener are fixtures:
 * Listener records what each handler received, so the assertions can check how often and in what
 * order handlers were called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RALLAVIO.Configuration;
using RALLAVIO.EventRouting;
using RALLAVIO.ServiceManagement;
using RALLAVIO.Services.DataPersistence;
using RALLAVIO.Services.ResourceManagement;
using Xunit;

/// <summary>
/// An event with one string payload, so a handler's call can be traced to the publish that caused
/// it.
/// </summary>
public class Saved : IApplicationEvent
{
	public string What;
}

public class Listener
{
	public readonly List<string> Heard = new List<string>();
	public void OnSaved(IApplicationEvent ev) { Heard.Add(((Saved)ev).What); }
	/// <summary>
	/// Joins the arguments with commas, so Publish("saved", 1, "x") is recorded as "1,x".
	/// </summary>
	public void OnRouted(params object[] args) { Heard.Add(string.Join(",", args)); }
}

public class ServicesTests
{
	[Fact]
	public void FilePersistentDataPutsGetsAndDeletesUnderItsSession()
	{
		using (TempDir dir = new TempDir())
		{
			// The store is named by the location of the loaded assembly and its full class name;
			// the test expects files under root_directory/session/key, here dir/S1/Key1.
			XmlConfig config = new XmlConfig(dir.Write("Persistence.xml", string.Format(
				"<configuration><store id='files' assembly='{0}' class='RALLAVIO.Services.DataPersistence.FilePersistentData'><configuration_section>" +
				"<root_directory>{1}</root_directory><session>S1</session></configuration_section></store></configuration>",
				typeof(FilePersistentData).Assembly.Location, dir.Path)));
			IPersistentData store = config.GetObject<IPersistentData>("/configuration/store");
			Assert.Equal("S1", store.Session);

			store.PutData("Key1", 0, new List<int> { 1, 2 });
			Assert.True(File.Exists(Path.Combine(dir.Path, "S1", "Key1")));
			Assert.Equal(new List<int> { 1, 2 }, store.GetData("Key1", 0));
			// With a default given, a missing key returns that default instead of failing.
			Assert.Equal("none", store.GetData("Missing", 0, "none"));
			store.PutData("Key1", 1, "replaced");
			Assert.Equal("replaced", store.GetData("Key1", 1, null));

			// While another handle holds the file, both reading and writing are expected to throw
			// ResourceLockFailedException. Once that handle closes, the earlier value must still
			// be intact.
			using (File.Open(Path.Combine(dir.Path, "S1", "Key1"), FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				Assert.Throws<ResourceLockFailedException>(() => store.GetData("Key1", 1));
				Assert.Throws<ResourceLockFailedException>(() => store.PutData("Key1", 0, "blocked"));
			}
			Assert.Equal("replaced", store.GetData("Key1", 1, null));

			store.DeleteData("Key1", 0);
			Assert.False(File.Exists(Path.Combine(dir.Path, "S1", "Key1")));
			// Deleting a key that is already gone is expected not to throw.
			store.DeleteData("Key1", 0);
			// Without a session, PutData must throw exactly Exception (Assert.Throws rejects
			// subclasses), while GetData with a default still returns it.
			store.Session = null;
			Assert.Throws<Exception>(() => store.PutData("Key1", 0, 1));
			Assert.Equal("default", store.GetData("Key1", 0, "default"));
		}
	}

	[Fact]
	public void ServiceManagerBuildsConfiguredServices()
	{
		using (TempDir dir = new TempDir())
		{
			string routing = typeof(EventBus).Assembly.Location;
			// The two multi-instance entries give assembly and class once as attributes and once
			// as child elements; both forms must be read. Config is set before Instance is cleared
			// so the next manager reads it.
			ServiceManager.Config = new XmlConfig(dir.Write("App.xml", string.Format(@"<configuration><service_manager>
  <singleton><service id='bus' assembly='{0}' class='RALLAVIO.EventRouting.EventBus'/></singleton>
  <multiinstance><service id='router' assembly='{0}' class='RALLAVIO.EventRouting.EventRoutingService'/>
    <service id='other_router'><assembly>{0}</assembly><class>RALLAVIO.EventRouting.EventRoutingService</class></service></multiinstance>
</service_manager></configuration>", routing)));
			// Clears any manager left by another test, so the next read of Instance builds a new
			// one from Config.
			ServiceManager.Instance = null;
			ServiceManager manager = ServiceManager.Instance;
			Assert.Same(manager, ServiceManager.Instance);

			EventBus bus = manager.GetService<EventBus>();
			Assert.Same(bus, manager.GetService<EventBus>("bus"));
			Assert.Same(manager, bus.ServiceManager);
			Assert.Equal("bus", bus.ServiceId);

			EventRoutingService router = manager.GetService<EventRoutingService>();
			// A multi-instance service yields a new object on each call; GetServices returns one
			// per configured entry, here 2.
			Assert.NotSame(router, manager.GetService<EventRoutingService>());
			Assert.Same(manager, router.ServiceManager);
			Assert.Equal("other_router", manager.GetService<EventRoutingService>("other_router").Id);
			Assert.Equal(2, manager.GetServices<EventRoutingService>().Count);

			Assert.Throws<ServiceNotFoundException>(() => manager.GetService<FilePersistentData>());
			ServiceNotFoundException missing = Assert.Throws<ServiceNotFoundException>(() => manager.GetService<EventBus>("nope"));
			Assert.Equal("nope", missing.ServiceId);
			// An unknown id makes GetService throw but GetServices return an empty list.
			Assert.Empty(manager.GetServices<EventBus>("nope"));
			ServiceManager.Instance = null;
			ServiceManager.Config = null;
			// With no Config, building a manager throws ApplicationException.
			Assert.Throws<ApplicationException>(() => ServiceManager.Instance);
		}
	}

	[Fact]
	public void EventBusCallsEachSubscribedHandlerOfTheType()
	{
		EventBus bus = new EventBus();
		Listener first = new Listener(), second = new Listener();
		bus.Subscribe(typeof(Saved), first.OnSaved);
		bus.Subscribe(typeof(Saved), second.OnSaved);
		// The same handler subscribed twice still runs once per publish, as second.Heard shows.
		bus.Subscribe(typeof(Saved), second.OnSaved);
		bus.Publish(typeof(Saved), new Saved { What = "a" });
		// Publishing under the interface type reaches none of the handlers registered for Saved.
		bus.Publish(typeof(IApplicationEvent), new Saved { What = "nobody" });
		Assert.Equal(new[] { "a" }, first.Heard);
		Assert.Equal(new[] { "a" }, second.Heard);

		bus.Unsubscribe(typeof(Saved), first.OnSaved);
		bus.Publish(typeof(Saved), new Saved { What = "b" });
		Assert.Equal(new[] { "a" }, first.Heard);
		Assert.Equal(new[] { "a", "b" }, second.Heard);
		// This handler removes second during a publish: "c" still reaches second, "d" does not.
		bus.Subscribe(typeof(Saved), ev => bus.Unsubscribe(typeof(Saved), second.OnSaved));
		bus.Publish(typeof(Saved), new Saved { What = "c" });
		bus.Publish(typeof(Saved), new Saved { What = "d" });
		Assert.Equal(new[] { "a", "b", "c" }, second.Heard);
		Assert.Same(EventBus.Instance, EventBus.Instance);
	}

	[Fact]
	public void EventRoutingServicePassesTheArgumentsByName()
	{
		EventRoutingService router = new EventRoutingService();
		Listener first = new Listener(), second = new Listener();
		router.Subscribe("saved", first.OnRouted);
		router.Subscribe("saved", second.OnRouted);
		router.Subscribe("deleted", second.OnRouted);
		router.Publish("saved", 1, "x");
		router.Unsubscribe("saved", second.OnRouted);
		router.Publish("saved", 2);
		// As on the bus, the removal takes effect from the next publish: "gone" reaches second,
		// "again" does not, and a name with no subscribers is ignored.
		router.Subscribe("deleted", args => router.Unsubscribe("deleted", second.OnRouted));
		router.Publish("deleted", "gone");
		router.Publish("deleted", "again");
		router.Publish("unknown", 3);
		Assert.Equal(new[] { "1,x", "2" }, first.Heard);
		Assert.Equal(new[] { "1,x", "gone" }, second.Heard);
	}
}
