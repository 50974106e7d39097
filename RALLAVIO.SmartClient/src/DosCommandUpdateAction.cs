/*
 * Runs a shell command through cmd.exe as one update step, which the controller performs before or
 * after replacing a file. Perform builds the cmd arguments from the stored command and two flags,
 * starts the process and optionally waits for it. Initialize and GetConfigurationSection read and
 * write the same three child elements, command, wait_for_exit and keep_window_open, so a section
 * this class writes can be read back.
 */
using System.Xml;
using System.Diagnostics;
using RALLAVIO.Configuration;


namespace RALLAVIO.SmartClient
{
	public class DosCommandUpdateAction : IUpdateAction, IConfigurationObject
	{
		#region Members
		protected string	m_sDosCommand;
		protected bool		m_bWait;
		protected bool		m_bKeepWindowOpen;
		protected string m_sId = string.Empty;
		#endregion

		#region Constructors
		public DosCommandUpdateAction()
		{ 
			m_sDosCommand = null;
			// Waiting by default means Perform blocks until cmd exits, so a pre-action finishes
			// before the file is replaced.
			m_bWait = true; 
			m_bKeepWindowOpen = false;
		}

		public DosCommandUpdateAction(string sDosCommand)
		{
			m_sDosCommand = sDosCommand;
			m_bWait = true; 
			m_bKeepWindowOpen = false;
		}

		public DosCommandUpdateAction(string sDosCommand, bool bWait)
		{
			m_sDosCommand = sDosCommand;
			m_bWait = bWait;
			m_bKeepWindowOpen = false;
		}
		#endregion
		
		#region IUpdateAction methods

		public void Perform()
		{
			Process theProcess = new Process();
			theProcess.StartInfo.UseShellExecute = true;
			// /K leaves the console open after the command, so with waiting on, Perform returns
			// only once that window is closed; /C exits when the command ends.
			if(m_bKeepWindowOpen) theProcess.StartInfo.Arguments = "/K ";
			else theProcess.StartInfo.Arguments = "/C ";
			// The command is appended as is, e.g. "/C copy a b"; a null command leaves just the
			// switch.
			theProcess.StartInfo.Arguments += m_sDosCommand;
			theProcess.StartInfo.FileName = "cmd.exe";
			theProcess.Start();
			if(m_bWait)
			{
				theProcess.WaitForExit();
			}
			// Frees the process handle; a command still running is not stopped.
			theProcess.Close();
		}

		#endregion

		#region IConfigurationObject methods
		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		public string Id
		{
			get { return m_sId; }
			set { m_sId = value; }
		}

		/// <summary>
		/// Returns the XmlConfiguration node, where the element name and attributes specify the actual class of this object to be created,
		/// and the inner text represents the parameter of the update action to be created.
		/// </summary>
		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			XmlElement element = config_factory.GetEmptyConfigurationSectionElement();

			XmlDocument doc = element.OwnerDocument;

			XmlElement sub_element = doc.CreateElement("command");
			sub_element.InnerText = m_sDosCommand;
			element.AppendChild(sub_element);

			sub_element = doc.CreateElement("wait_for_exit");
			sub_element.InnerText = m_bWait.ToString();
			element.AppendChild(sub_element);

			sub_element = doc.CreateElement("keep_window_open");
			sub_element.InnerText = m_bKeepWindowOpen.ToString();
			element.AppendChild(sub_element);
			
			return element;
		}

		public virtual void Initialize(XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);
			m_sId = config.GetString("parent::*/@id",string.Empty);
			m_sDosCommand = config.GetString("command");
			// Absent flags fall back to the same defaults the constructors use: wait true, keep
			// window false.
			m_bWait = config.GetBoolean("wait_for_exit",true);
			m_bKeepWindowOpen = config.GetBoolean("keep_window_open",false);
		}
		#endregion
	}
}
