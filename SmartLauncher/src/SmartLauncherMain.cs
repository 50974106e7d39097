/*
 * Waits a given delay, applies the file moves listed in an XML file of update elements, writes
 * that XML back out with a status on each element, and then starts an executable with any extra
 * arguments. Main drives this order and catches failures so that a bad update still leads to a
 * launch. Update reads the pending file and calls Format to indent its output. Log appends
 * timestamped lines to SmartLauncher.log in the current directory, which Main deletes at the start
 * so the log holds only the current run.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace SmartLauncher
{
  public class SmartLauncherMain
  {
    public static void Main(string[] args)
    {
      File.Delete("SmartLauncher.log");

      Log(String.Format("SmartLauncher started with {0} arguments", args.Length));

      // The first four arguments are required; with fewer, the usage text is logged and shown and
      // nothing is launched.
      if (args.Length < 4)
      {
        string sMsg = "Usage: SmartLauncher <executable> <delay_msec> <pending_updates_file> <succeeded_updates_file> [<arguments to pass to program>]";

        Log(sMsg);
        MessageBox.Show(sMsg, "Smart Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return;
      }

      string sArguments = String.Empty;

      for (int nArg = 0; nArg < args.Length; ++nArg)
      {
        Log("Argument: " + args[nArg]);
        // Example: args "app.exe 500 p.xml s.xml -x y" give sArguments "\"-x\" \"y\" ", each
        // quoted and with a trailing space.
        if (nArg >= 4)
        {
          sArguments = sArguments + "\"" + args[nArg] + "\" ";
        }
      }

      try
      {
        // A non-numeric delay makes Convert.ToInt32 throw, and the outer catch logs it, so the
        // program is not started.
        Int32 nDelay = Convert.ToInt32(args[1]);

        Log(String.Format("Delay {0} msec", nDelay));
        Thread.Sleep(nDelay);

        // Updates run before the restart so the program starts on the moved files; a failed
        // update is logged and the program is started all the same.
        try
        {
          Update(args[2], args[3]);
        }
        catch (Exception ex)
        {
          Log("Exception: " + ex.Message);
        }

        StartProcess(args[0], sArguments);
      }
      catch (Exception ex)
      {
        Log("Exception: " + ex.Message);
      }
    }

    /// <summary>
    /// The file is opened and closed for each message, so every line is on disk even if the process
    /// exits right after.
    /// </summary>
    public static void Log(string sMsg)
    {
      using (TextWriter log = File.AppendText("SmartLauncher.log"))
      {
        log.WriteLine("{0} - {1}", DateTime.Now.ToString("G"), sMsg);
      }
    }

    public static void Update(string sPendingUpdatesFile, string sSucceededUpdatesFile)
    {
      Log("Processing pending updates");

      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      doc.Load(sPendingUpdatesFile);

      string sSource;
      string sTarget;

      // "//update" matches update elements at any depth in the document.
      XmlNodeList nodes = doc.SelectNodes("//update");
      foreach (XmlElement node in nodes)
      {
        try
        {
          if (node.HasAttribute("src"))
          {
            sSource = node.GetAttribute("src");
          }
          else
          {
            throw new Exception("Element update must have the \"src\" attribute");
          }

          if (node.HasAttribute("trg"))
          {
            sTarget = node.GetAttribute("trg");
          }
          else
          {
            throw new Exception("Element update must have the \"trg\" attribute");
          }

          Log(String.Format("Moving: \"{0}\" to \"{1}\"", sSource, sTarget));

          // Copying with overwrite and then deleting acts as a move that replaces an existing
          // target.
          File.Copy(sSource, sTarget, true);

          node.SetAttribute("status", "succeeded");
          Log("File copied");

          // If this delete throws, the catch replaces "succeeded" with "failed" even though the
          // target was already copied.
          File.Delete(sSource);
          Log("Source file deleted");
        }
        catch (Exception ex)
        {
          // One failing element is marked and logged while the loop continues with the rest.
          node.SetAttribute("status", "failed");
          Log("Exception: " + ex.Message);
        }
      }

      // Only the root element's OuterXml is passed on, so anything outside the root is not
      // written.
      string sXml = Format(doc.DocumentElement.OuterXml, 4, ' ');

      // StreamWriter replaces any existing file at this path.
      using (TextWriter file = new StreamWriter(sSucceededUpdatesFile))
      {
        file.WriteLine(sXml);
      }
    }

    /// Formats the xml to the specified indent and indent character
    /// Example: Format(xml, 4, ' ')
    public static string Format(string sXml, int nIndent, char chIndentChar)
    {
      XmlDocument doc = new XmlDocument();
      doc.XmlResolver = null;
      doc.LoadXml(sXml);
      MemoryStream mem = new MemoryStream();
      XmlTextWriter writer = null;
      try
      {
        UTF8Encoding enc = new UTF8Encoding();
        writer = new XmlTextWriter(mem, enc);
        writer.Namespaces = true;
        writer.Formatting = Formatting.Indented;
        writer.Indentation = nIndent;
        writer.IndentChar = chIndentChar;

        doc.Save(writer);
        mem.Seek(0, SeekOrigin.Begin);
        byte[] buffer = new byte[mem.Length];
        mem.Read(buffer, 0, buffer.Length);
        return enc.GetString(buffer);
      }
      finally
      {
        writer.Close();
      }
    }

    public static void StartProcess(string sExecutable, string sArguments)
    {
      Log(String.Format("Starting: {0} {1}", sExecutable, sArguments));

      Process proc = new Process();
      // With shell execute off, FileName is run as an executable, and the launcher does not wait
      // for it to exit.
      proc.StartInfo.UseShellExecute = false;
      proc.StartInfo.FileName = sExecutable;
      proc.StartInfo.Arguments = sArguments;
      proc.Start();

      Log("Program started");
    }
  }
}
