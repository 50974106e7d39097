using RALLAVIO.Configuration;
using RALLAVIO.Security.Cryptography;
using System;
using System.Xml;
using System.Collections.Generic;

namespace RALLAVIO.Configuration.Settings
{
	/// <remarks>Must not implement IConfigurationObject</remarks>
	/// <typeparam name="T">Property type parameter</typeparam>
	public class Property<T>
	{
		/// <summary>
		/// Converters between T and XML, supplied by the caller so one class serves any value type.
		/// </summary>
		public delegate XmlElement			InputConverterToXmlElementDelegate(T value);
		public delegate XmlAttribute		InputConverterToXmlAttributeDelegate(T value);
		public delegate T					OutputConverterDelegate(XmlNode node);
		
		protected InputConverterToXmlElementDelegate inElemConverter;
		protected InputConverterToXmlAttributeDelegate inAttrConverter;
		protected OutputConverterDelegate outConverter;
		protected XmlDocument doc;
		/// <summary>
		/// Providers are keyed by a string id.
		/// </summary>
		protected Dictionary<string,ICryptoProvider> cryptoProviders;
		
		/// <summary>
		/// Create a property instance using a converter.
		/// <param name="inElemConverter">Input converter to an element</param>
		/// <param name="inAttrConverter">Input converter to an attribute</param>
		/// <param name="outConverter">Output converter (to property type "T")</param>
		/// <param name="cryptoProviders">Collection of cryptographic providers. Each provider is identified by a String ID</param>
		/// </summary>
		public Property(InputConverterToXmlElementDelegate inElemConverter, 
						InputConverterToXmlAttributeDelegate inAttrConverter, 
						OutputConverterDelegate outConverter, 
						XmlDocument doc,
						Dictionary<string,ICryptoProvider> cryptoProviders)
		{
			this.inElemConverter = inElemConverter;
			this.inAttrConverter = inAttrConverter;
			this.outConverter = outConverter;
			this.doc = doc;
			this.cryptoProviders = cryptoProviders;
		}

		public T								GetValue(string settingXPath)
		{
			// Always returns default(T) for now, regardless of the path.
			return default(T);
		}

		public T								GetValue(string settingXPath, T defaultValue)
		{
			// Returns default(T), not the defaultValue argument.
			return default(T);
		}

		public T[]								GetValues(string settingXPath)
		{
			// All array getters return null, never an empty array.
			T[] values = null;
			return values;
		}

		public T[]								GetValues( string settingXPath, T[] defaultValues)
		{
			T[] values = null;
			return values;
		}

		public T[]								GetValueArray(string settingXPath)
		{
			T[] values = null;
			return values;
		}

		public T[]								GetValueArray(string settingXPath, T[] defaultValues)
		{
			T[] values = null;
			return values;
		}

		public void								AddValueElement(string   parentNodeXPath, string elementName, T value)
		{
		}

		public void								AddValueAttribute(string parentNodeXPath, string attributeName, T value)
		{
		}

		public void								AddValueArray(string parentNodeXPath, string valueName, T[] values)
		{
		}

		public void								SetValue(string settingXpath, T value)
		{
		}

		public void								SetValueArray(string settingXpath, string valueName, T[] values)
		{
		}

		public void								DeleteNode(string nodeXPath)
		{
		}
		
	}
}
