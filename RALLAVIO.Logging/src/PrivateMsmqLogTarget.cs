using System;
using System.Net;
using System.Messaging;
using System.IO;
using System.Text;
using System.Reflection;
using System.Xml;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.Logging {
	/// <summary>
	/// log target class
	/// </summary>
	public class PrivateMsmqLogTarget : LogTargetBase, ILogTarget, IConfigurationObject, IDisposable
	{

		//
		// constructors
		//
		public PrivateMsmqLogTarget()
		{
			// The queue and the mutex are both named after the executable. Every process running
			// the same program therefore shares one queue and serialises sends on one mutex.
			m_sQueueNameBase = GetExeName();
			CreateMutex(m_sQueueNameBase);
			// Private queue path has the form host\Private$\name, for example
			// "PC1\Private$\MyApp".
			m_sQueueName = string.Format(@"{0}\Private$\{1}", m_sHostName, m_sQueueNameBase);
		}

		public PrivateMsmqLogTarget(string sQueueNameBase)
		{
			m_sQueueNameBase = sQueueNameBase;
			CreateMutex(m_sQueueNameBase);
			m_sQueueName = string.Format(@"{0}\Private$\{1}", m_sHostName, m_sQueueNameBase);
		}




		//
		// methods
		//


		//
		// initializes the log target object with configuration properties
		//
		public void Initialize(XmlElement config_props_elem)
		{
			XmlConfig xml_config = new XmlConfig(config_props_elem);
			m_sId = xml_config.GetString("parent::*/@id");
			// Only the base name is configurable. The host stays the local machine, so the full
			// path is rebuilt here.
			m_sQueueNameBase = xml_config.GetString("queue_name_base", m_sQueueNameBase);
			m_sQueueName = string.Format(@"{0}\Private$\{1}", m_sHostName, m_sQueueNameBase);
			m_bRecoverableMessages = xml_config.GetBoolean("recoverable_messages", true);
		}

		//
		// returns/sets the target object's ID
		//
		public string Id
		{
			get
			{
				return m_sId;
			}
			set
			{
				m_sId = value;
			}
		}

		//
		// returns the target's log formatter object. 
		// This target has no formatter object, so the return value is always null.
		//
		public ILogFormatter Formatter
		{
			get
			{
				return null; // No formatter supported for this target
			}
			set
			{ 
				// do nothing -- no formatter supported for this target
			}
		}

		//
		// logs the log entry
		//
		public void Write(LogEntry le)
		{
			WriteToLog(le);
		}

		//
		// opens the queue
		//
		protected void Open()
		{
			if (m_q == null)
			{
				// The queue is created on first use, not in the constructor.
				if (!MessageQueue.Exists(m_sQueueName)) CreateNew();
				m_q = new MessageQueue(m_sQueueName);
			}
		}

		//
		// closes the queue
		//
		protected void Close()
		{
			if (m_q != null)
			{
				m_q.Close();
				m_q = null;
			}
		}

		//
		// creates the queue
		//
		protected void CreateNew()
		{
			MessageQueue q = MessageQueue.Create(m_sQueueName, false);
			if (q != null)
			{
				q.Close();
			}

		}

		//
		// writes a log message to the log
		//
		protected void WriteToLog(LogEntry le)
		{
			// A mutex left by a process that ended while holding it is acquired all the same, and
			// the finally releases it.
			WaitForMutex();
			
			try
			{
				Open();

				if (m_q != null)
				{
					// The entry is sent as a binary-serialised object, which is why LogEntry
					// implements ISerializable. The formatter property stays unused.
					Message m = new Message(le, m_formatter);
					m.Recoverable = m_bRecoverableMessages;
					string sLabel = CreateLabel(le);
					m_q.Send(m, sLabel);
				}
			}
			catch (Exception err)
			{
                // On failure the queue handle is dropped, so the next write reopens it and
                // recreates the queue if needed. Errors are swallowed and only the last message is
                // kept.
                Close();
				m_sErrorMsg = err.Message;
			}
			finally
			{
				m_Access.ReleaseMutex();
			}
		}

		//
		// creates MSMQ message label
		//
		protected string CreateLabel(LogEntry le)
		{
			string sMessageId = le.MessageId == null ? string.Empty : le.MessageId;
			// Example label: "2024-01-05 14:03:09 Error E42". With no message ID the label ends in
			// a trailing space.
			string sLabel = string.Format("{0} {1} {2}", le.Time.ToString("yyyy-MM-dd HH:mm:ss"), le.Category, sMessageId);
			return sLabel;
		}

		//
		// releases target's resources
		//
		public void Release()
		{
			Close();
		}

		//
		// disposes target's resources
		//
		public void Dispose()
		{
			Close();
		}

		//
		//  returns this target's View object.
		//  Views don't apply to log targets
		//
		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

		//
		//	returns DOM element containing target object's state
		//  this method is not supported for logging targets
		//
		public XmlElement GetConfigurationSection(IConfigurationObjectFactory config_factory)
		{
			return null;
		}

		//
		// private methods
		//

		//
		// returns .exe name
		//
		protected string GetExeName()
		{
			if (System.Web.HttpContext.Current != null) // running inside a web application
			{
				// Under ASP.NET the virtual path minus its leading slash is used, so "/Shop" gives
				// "Shop". An application at the site root takes the name below.
				string sExeName = System.Web.HttpContext.Current.Request.ApplicationPath.Substring(1);
				if (sExeName != string.Empty)
					return sExeName;
			}
			Assembly asm = Assembly.GetEntryAssembly();
			if (asm == null)
			{
				// Under a host without a managed entry assembly, the name falls back to a fixed
				// value.
				return "Undefined";
			}
			string sName = asm.Location;
			int nPos = sName.LastIndexOf(Path.DirectorySeparatorChar);
			sName = sName.Substring(nPos+1);
			// Only an ".exe" suffix is stripped, so "App.exe" gives "App" while "App.dll" stays as
			// it is.
			if (sName.ToLower().EndsWith(".exe"))
			{
				return sName.Substring(0, sName.Length - 4);
			}
			else
			{
				return sName;
			}
		}

		//
		// data members
		//
		protected string m_sQueueNameBase;
		protected string m_sQueueName;

		protected MessageQueue m_q;
		protected string m_sId;
		protected BinaryMessageFormatter m_formatter = new BinaryMessageFormatter();
		protected bool m_bRecoverableMessages = true;

		protected static string m_sHostName = Dns.GetHostName();
		protected string m_sErrorMsg = string.Empty;


	}
}
