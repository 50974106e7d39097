/*
 * Runs the example SmartHost as a separate mono process in a temporary folder, with newer files in
 * its updates/ folder. It then checks the replaced files, the action log, the update XML files and
 * the host's and launcher's logs. CopyHost prepares the folder, Plugin compiles versioned
 * assemblies with mcs, and RunHost starts the host. The last test drives SCFileFolderSource
 * directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using RALLAVIO.Configuration;
using RALLAVIO.SmartClient;
using Xunit;

/// <summary>
/// The update cycle as users run it: the example host (examples/SmartHost) started as a program
/// in a temporary folder, with newer files in its updates/ folder.
/// </summary>
public class SmartClientTests
{
	/// <summary>
	/// Copies the built host, launcher and libraries from the test's base directory. The updates/
	/// folder starts empty, so each test chooses what is offered.
	/// </summary>
	static void CopyHost(TempDir dir)
	{
		foreach (string pattern in new[] { "SmartHost.exe*", "SmartHost.xml", "SmartLauncher.exe*", "RALLAVIO.*", "libkernel32stub.so" })
			foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, pattern))
				File.Copy(file, dir[Path.GetFileName(file)]);
		Directory.CreateDirectory(dir["updates"]);
	}

	/// <summary>Compiles a small assembly with the given file version, as a newer or older Plugin.dll.</summary>
	static void Plugin(TempDir dir, string path, string version)
	{
		// The source only sets AssemblyFileVersion, so the file version is the only difference
		// between the two builds.
		string source = dir.Write("Plugin" + version + ".cs", "[assembly: System.Reflection.AssemblyFileVersion(\"" + version + "\")] public class Plugin { }");
		TempDir.Run(dir.Path, "mcs", "-target:library", "-out:" + path, source);
	}

	static void RunHost(TempDir dir, params string[] args)
	{
		string[] all = new string[args.Length + 1];
		all[0] = dir["SmartHost.exe"];
		args.CopyTo(all, 1);
		TempDir.Run(dir.Path, "mono", all);
	}

	[Fact]
	public void TheHostUpdatesADataFileAndAnAssemblyWithTheirActions()
	{
		using (TempDir dir = new TempDir())
		{
			CopyHost(dir);
			dir.Write("SmartHost.dat", "old");
			// Back-dating the local file by an hour gives the copy in updates/ the later write
			// time.
			File.SetLastWriteTimeUtc(dir["SmartHost.dat"], DateTime.UtcNow.AddHours(-1));
			dir.Write(Path.Combine("updates", "SmartHost.dat"), "new");
			Plugin(dir, dir["Plugin.dll"], "1.9.0.0");
			Plugin(dir, dir[Path.Combine("updates", "Plugin.dll")], "1.10.0.0");

			RunHost(dir, "first");
			Assert.Equal("new", File.ReadAllText(dir["SmartHost.dat"]));
			Assert.Equal("1.10.0.0", FileVersionInfo.GetVersionInfo(dir["Plugin.dll"]).FileVersion);
			// Pre and post actions run around each update, data first and then plugin, and
			// update_temp is left empty.
			Assert.Equal(new[] { "pre data", "post data", "pre plugin", "post plugin" }, File.ReadAllLines(dir["actions.log"]));
			Assert.Empty(Directory.GetFiles(dir["update_temp"]));
			Assert.Contains("SmartHost ran with service bus and arguments: first", File.ReadAllText(dir["SmartHost.log"]));

			// A second run with nothing newer must run no actions, so the log keeps its four
			// lines.
			RunHost(dir, "second");
			Assert.Equal(4, File.ReadAllLines(dir["actions.log"]).Length);
			string log = File.ReadAllText(dir["SmartHost.log"]);
			Assert.Contains("No update for \"Plugin.dll\" is available", log);
			Assert.Contains("No update for \"SmartHost.dat\" is available", log);
		}
	}

	[Fact]
	public void AFileThatCannotBeReplacedGoesThroughSmartLauncherAndARestart()
	{
		using (TempDir dir = new TempDir())
		{
			CopyHost(dir);
			// A folder named SmartHost.dat cannot be overwritten by a file. The host then records
			// the update in pending_updates.xml and restarts through SmartLauncher.
			Directory.CreateDirectory(dir["SmartHost.dat"]);
			dir.Write(Path.Combine("updates", "SmartHost.dat"), "new");

			RunHost(dir, "one arg", "two");
			XmlDocument pending = new XmlDocument();
			pending.Load(dir["pending_updates.xml"]);
			Assert.Equal("data", ((XmlElement)pending.SelectSingleNode("/updates/update")).GetAttribute("id"));

			string restarted = "SmartHost ran with service bus and arguments: one arg two smart_client_restarted";
			// The restart happens after RunHost returns, so this polls up to 600 times at 100 ms
			// each, about 60 seconds.
			for (int i = 0; i < 600 && !(File.Exists(dir["SmartHost.log"]) && File.ReadAllText(dir["SmartHost.log"]).Contains(restarted)); i++)
				Thread.Sleep(100);
			Assert.Contains(restarted, File.ReadAllText(dir["SmartHost.log"]));
			Assert.Contains("Performing Post Actions for succeeded updates", File.ReadAllText(dir["SmartHost.log"]));
			XmlDocument processed = new XmlDocument();
			processed.Load(dir["processed_updates.xml"]);
			// Either status passes; the check is that the update with id data was processed.
			Assert.Contains(((XmlElement)processed.SelectSingleNode("/updates/update[@id='data']")).GetAttribute("status"), new[] { "succeeded", "failed" });
			// The launcher quotes each argument, which keeps "one arg" as one argument, and adds
			// smart_client_restarted.
			Assert.Contains("Starting: " + dir["SmartHost.exe"] + " \"one arg\" \"two\" \"smart_client_restarted\"", File.ReadAllText(dir["SmartLauncher.log"]));
		}
	}

	[Fact]
	public void AFolderSourceReadsItsOwnSectionAndAFolderSetWithoutASeparator()
	{
		using (TempDir dir = new TempDir())
		{
			dir.Write("a.txt", "A");
			// A second source set up only from the first one's configuration section must find
			// a.txt. The same must hold with Url set directly to a path that has no trailing
			// separator.
			SCFileFolderSource source = new SCFileFolderSource(dir.Path);
			SCFileFolderSource again = new SCFileFolderSource();
			again.Initialize(source.GetConfigurationSection(new DefaultConfigurationFactory()));
			Assert.True(again.HasFile(new SCFile("a.txt")));
			again.Url = dir.Path;
			Assert.True(again.HasFile(new SCFile("a.txt")));
		}
	}
}
