using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// A temporary folder for one test, and the programs that the tests start as their users do.
/// </summary>
public class TempDir : IDisposable
{
	public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));

	public TempDir() { Directory.CreateDirectory(Path); }

	public string this[string name] { get { return System.IO.Path.Combine(Path, name); } }

	public string Write(string name, string text)
	{
		File.WriteAllText(this[name], text);
		return this[name];
	}

	public void Dispose()
	{
		try { Directory.Delete(Path, true); } catch (IOException) { }
	}

	public static string BinFile(string name)
	{
		return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
	}

	/// <summary>The repository's stubs/ folder (cmd.exe for DosCommandUpdateAction).</summary>
	public static string StubsDir
	{
		get
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!Directory.Exists(System.IO.Path.Combine(dir, "stubs")))
				dir = System.IO.Path.GetDirectoryName(dir.TrimEnd('/'));
			return System.IO.Path.Combine(dir, "stubs");
		}
	}

	/// <summary>Runs a program to its end in the given folder, with stubs/ on PATH, and returns what it printed.</summary>
	public static string Run(string workDir, string program, params string[] args)
	{
		ProcessStartInfo psi = new ProcessStartInfo(program, string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
		psi.WorkingDirectory = workDir;
		psi.UseShellExecute = false;
		psi.EnvironmentVariables["PATH"] = StubsDir + System.IO.Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		using (Process p = Process.Start(psi))
		{
			string output = p.StandardOutput.ReadToEnd();
			string error = p.StandardError.ReadToEnd();
			Assert.True(p.WaitForExit(120000), program + " did not end");
			return output + error;
		}
	}

	public string Mono(string exe, params string[] args)
	{
		string[] all = new string[args.Length + 1];
		all[0] = BinFile(exe);
		args.CopyTo(all, 1);
		return Run(Path, "mono", all);
	}

	/// <summary>Writes a shell script and makes it executable.</summary>
	public string Script(string name, string body)
	{
		Write(name, "#!/bin/sh\n" + body + "\n");
		Run(Path, "chmod", "+x", this[name]);
		return this[name];
	}
}

/// <summary>
/// The test assembly run as a program (mono Backend.Tests.exe &lt;job&gt;), for what needs the entry
/// assembly of a started program.
/// </summary>
public static class TestProgram
{
	public static void Main(string[] args)
	{
		if (args[0] == "log-default")
		{
			RALLAVIO.Logging.Log.DebugCategory.WriteMessage("debug {0}", 1);
			RALLAVIO.Logging.Log.InfoCategory.WriteMessage("info {0}", 2);
			RALLAVIO.Logging.Log.WarningCategory.WriteMessage("warning {0}", 3);
			RALLAVIO.Logging.Log.ErrorCategory.WriteMessage("error {0}", 4);
		}
	}
}
