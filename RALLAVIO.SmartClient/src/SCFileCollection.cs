using System;
using System.Xml;
using System.IO;
using System.Collections;
using RALLAVIO.Configuration;
using RALLAVIO.Common;

namespace RALLAVIO.SmartClient
{
	/// <summary>
	/// Lets you add files that are to be synchronized with the source.
	/// </summary>
	[Serializable()]
	public class SCFileCollection : TypedCollectionBase , ICloneable, IConfigurationObject
	{
		#region members
		protected string m_sId = string.Empty;
		#endregion

		#region Constructors
		public SCFileCollection()
		{
		}
		#endregion

		#region Base methods
		/// <summary> Method of ICollection interface in the TypedCollection base class.
		/// Lets you make sure that the Smart Client File collection contains typed items
		/// </summary>
		protected override bool IsValidItemType(object item) { return item is ISCFile; }
		#endregion

		#region UpdateCount
		/// <summary>
		/// Counts files flagged by CheckForUpdates, whether or not they were later downloaded.
		/// </summary>
		public int UpdateCount
		{
			get
			{
				int nCount = 0;
				foreach( ISCFile file in this.m_items )
					if(file.Status.UpdateExists) 
						nCount++;
				return nCount;
			}
		}
		#endregion

		#region Index Accessors
		public ISCFile this[string sId] 
		{ 
			get 
			{ 
				int nCount = m_items.Count;
				for(int ii=0;ii<nCount;ii++)
				{
					// Linear search by Id; with duplicate ids the first match wins, and null is
					// returned when nothing matches.
					if(this[ii].Id == sId) return this[ii];
				}
				return null;     
			} 
		}
		public ISCFile this[int index] 
		{	
			get { return (ISCFile) m_items[index]; }
			set { m_items[index] = value; }
		}
		#endregion
		
		#region Item Methods
		public void Insert( int index, ISCFile value )
		{
			m_items.Insert( index, value );
		}
		public void Remove( ISCFile value )
		{
			m_items.Remove( value );
		}
		public bool Contains( ISCFile value )
		{
			return m_items.Contains( value );
		}
		public int IndexOf( ISCFile value )
		{
			return m_items.IndexOf( value );
		}
		public int Add( ISCFile value )
		{
			return m_items.Add( value );
		}
		#endregion

		#region ICloneable methods
		/// <summary> Clone method of the ICloneable interface.
		/// </summary>
		object ICloneable.Clone() { return Clone(); }

		/// <summary> Clone method of the ICloneable interface.
		/// </summary>
		public SCFileCollection Clone()
		{
			SCFileCollection clone = new SCFileCollection();
			// A shallow copy: both collections share the same file objects and their status.
			clone.m_items = (ArrayList)this.m_items.Clone();
			return clone;
		}
		#endregion

		#region IConfigurationObject methods
		public IConfigurationView GetView(bool bEditable)
		{
			return null;
		}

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

		public void Initialize(XmlElement configuration_section)
		{
			XmlConfig config = new XmlConfig(configuration_section);
			m_sId = config.GetString("parent::*/@id",string.Empty);
			IConfigurationObject[] files = config.GetConfigObjects("file");
			foreach(IConfigurationObject configobj in files)
			{
				// Every configured "file" object must implement ISCFile, or the cast throws.
				ISCFile file = (ISCFile)configobj;
				Add(file);
			}
		}
		#endregion
	}
}
