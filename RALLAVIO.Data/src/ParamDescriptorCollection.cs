using System;
using System.Collections;
using System.Xml;
using RALLAVIO.Common;

namespace RALLAVIO.Data
{
	/// <summary>
	/// Typed list of parameter descriptors that can be built from a "param_descriptors" XML
	/// fragment.
	/// </summary>
	[Serializable]
	public class ParamDescriptorCollection : TypedCollectionBase,  ICloneable
	{
		public ParamDescriptorCollection()
		{
		}

		public ParamDescriptorCollection( string sParamDescriptorXml ) 
		{ 
			XmlDocument doc = new XmlDocument();
			doc.LoadXml( sParamDescriptorXml );

			// The "//" path finds every matching block anywhere in the document, and descriptors
			// are added in document order.
			XmlNodeList nlst = doc.SelectNodes("//param_descriptors/param_descriptor");
			foreach(XmlElement elem in nlst)
			{
				ParamDescriptor descriptor = new ParamDescriptor(elem);
				Add(descriptor);
			}
		}

		protected override bool IsValidItemType( object item )
		{
			return item is ParamDescriptor;
		}

		public ParamDescriptor this[ string sParamName ] 
		{ 
			get 
			{ 
				// Linear, case-sensitive search by name; the first match wins when names repeat.
				foreach(ParamDescriptor item in m_items)
				{
					if( item.ParameterName==sParamName )
						return item;
				}
				// The name is passed as the parameter-name argument of the exception.
				throw new ArgumentException("Parameter not found",sParamName);
			}
		}


		public  ParamDescriptor this[int index] 
		{
			get { return ((ParamDescriptor)(m_items[index])); }
			set { m_items[index] = value; }
		}

		public void Insert(int index, ParamDescriptor value)
		{
			m_items.Insert(index,value);
		}

		public void Remove(ParamDescriptor value)
		{
			m_items.Remove(value);
		}

		public bool Contains(ParamDescriptor value)
		{
			return m_items.Contains(value);
		}

		public int IndexOf(ParamDescriptor value)
		{
			return m_items.IndexOf(value);
		}

		public int Add(ParamDescriptor value)
		{
			return m_items.Add(value);
		}

		object ICloneable.Clone()
		{ 
			return Clone(); 
		}

		public ParamDescriptorCollection Clone()
		{ 
			ParamDescriptorCollection cln = new ParamDescriptorCollection();
			// Shallow copy: the new list is separate, but both collections share the same
			// descriptor objects.
			cln.m_items = (ArrayList)m_items.Clone();

			return cln;
		}

	}
}
