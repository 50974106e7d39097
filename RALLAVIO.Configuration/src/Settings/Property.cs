/*
 * Reads and writes values of type T in one shared XmlDocument, addressing nodes by XPath and
 * converting with three delegates supplied by the caller. Reads go through GetNodeValue into the
 * output converter, writes through SetElementValue or CopyValue from the input converters, and
 * every method changes the document passed to the constructor in place. An element carrying
 * crypto_key_ref is decrypted on read and encrypted on write with the provider that the
 * attribute's value names in cryptoProviders.
 */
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
		/// The returned element's name is ignored: CopyValue takes only its attributes and child
		/// nodes, importing them into doc, so the converter may build it in any document.
		/// </summary>
		public delegate XmlElement			InputConverterToXmlElementDelegate(T value);
		/// <summary>
		/// Only the returned attribute's Value is used; its name never reaches the document.
		/// </summary>
		public delegate XmlAttribute		InputConverterToXmlAttributeDelegate(T value);
		/// <summary>
		/// Receives either the stored node itself or, for an encrypted element, a clone holding the
		/// decrypted text.
		/// </summary>
		public delegate T					OutputConverterDelegate(XmlNode node);
		
		protected InputConverterToXmlElementDelegate inElemConverter;
		protected InputConverterToXmlAttributeDelegate inAttrConverter;
		protected OutputConverterDelegate outConverter;
		protected XmlDocument doc;
		/// <summary>
		/// Looked up by the crypto_key_ref attribute value; the Dictionary indexer throws
		/// KeyNotFoundException when no provider has that ID.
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
			// Only the first node matching the XPath is read.
			XmlNode node = doc.SelectSingleNode(settingXPath);
			if (node == null)
				throw new Exception(string.Format("Configuration parameter at the XPath: {0} is missing", settingXPath));
			return GetNodeValue(node);
		}

		public T								GetValue(string settingXPath, T defaultValue)
		{
			XmlNode node = doc.SelectSingleNode(settingXPath);
			if (node == null)
				return defaultValue;
			return GetNodeValue(node);
		}

		/// <summary>
		/// A path matching nothing gives an empty array rather than an exception; items keep
		/// document order.
		/// </summary>
		public T[]								GetValues(string settingXPath)
		{
			XmlNodeList nodes = doc.SelectNodes(settingXPath);
			T[] values = new T[nodes.Count];
			for (int i = 0; i < values.Length; i++)
				values[i] = GetNodeValue(nodes[i]);
			return values;
		}

		public T[]								GetValues( string settingXPath, T[] defaultValues)
		{
			// Any match at all sends the call on to GetValues, which re-runs the query over every
			// match.
			if (doc.SelectSingleNode(settingXPath) == null)
				return defaultValues;
			return GetValues(settingXPath);
		}

		public T[]								GetValueArray(string settingXPath)
		{
			// The path must select an element; a missing node or an attribute match throws, with
			// the XPath as the parameter name.
			if (!(doc.SelectSingleNode(settingXPath) is XmlElement))
				throw new ArgumentException("XML Element with the specified path not found", settingXPath);
			// Each child element is one item whatever its name, so an element with three children
			// yields three values.
			return GetValues(settingXPath + "/*");
		}

		public T[]								GetValueArray(string settingXPath, T[] defaultValues)
		{
			if (!(doc.SelectSingleNode(settingXPath) is XmlElement))
				return defaultValues;
			return GetValues(settingXPath + "/*");
		}

		/// <summary>
		/// The new element takes the name given here, with the attributes and content of the
		/// converter's element. Missing elements of the parent path are created.
		/// </summary>
		public void								AddValueElement(string   parentNodeXPath, string elementName, T value)
		{
			XmlElement parent = new XmlConfig(doc.DocumentElement).CreateElement(parentNodeXPath);
			XmlElement elem = doc.CreateElement(elementName);
			// No encryption here, even if the parent carries crypto_key_ref.
			CopyValue(inElemConverter(value), elem);
			parent.AppendChild(elem);
		}

		public void								AddValueAttribute(string parentNodeXPath, string attributeName, T value)
		{
			XmlElement parent = new XmlConfig(doc.DocumentElement).CreateElement(parentNodeXPath);
			// SetAttribute overwrites an attribute of the same name already on the parent.
			parent.SetAttribute(attributeName, inAttrConverter(value).Value);
		}

		public void								AddValueArray(string parentNodeXPath, string valueName, T[] values)
		{
			// The parent path is resolved again for each value; values are appended in array
			// order.
			foreach (T value in values)
				AddValueElement(parentNodeXPath, valueName, value);
		}

		/// <summary>
		/// An element carrying crypto_key_ref gets the converted text encrypted with that provider.
		/// </summary>
		public void								SetValue(string settingXpath, T value)
		{
			XmlNode node = doc.SelectSingleNode(settingXpath);
			if (node == null)
				throw new ArgumentException(string.Format("The node with the XPath: {0} not found", settingXpath));
			// Attribute and text nodes take the attribute converter's string as is, with no
			// encryption on this branch.
			if (node is XmlElement)
				SetElementValue((XmlElement)node, value);
			else
				node.Value = inAttrConverter(value).Value;
		}

		public void								SetValueArray(string settingXpath, string valueName, T[] values)
		{
			XmlElement elem = doc.SelectSingleNode(settingXpath) as XmlElement;
			if (elem == null)
				throw new ArgumentException("XML Element with the specified path not found", settingXpath);
			// Only children matching valueName are removed; other children of the element stay.
			foreach (XmlNode old in elem.SelectNodes(valueName))
				elem.RemoveChild(old);
			// GetAttribute returns an empty string when the attribute is absent, hence the length
			// test.
			string keyName = elem.GetAttribute(XmlConfig.tag.crypto_key_ref);
			foreach (T value in values)
			{
				XmlElement item = doc.CreateElement(valueName);
				// Copying the key onto each item makes SetElementValue encrypt it and later reads
				// decrypt it.
				if (keyName.Length > 0)
					item.SetAttribute(XmlConfig.tag.crypto_key_ref, keyName);
				elem.AppendChild(item);
				SetElementValue(item, value);
			}
		}

		public void								DeleteNode(string nodeXPath)
		{
			XmlNode node = doc.SelectSingleNode(nodeXPath);
			if (node == null)
				throw new ArgumentException("XML node with the specified XPath not found", nodeXPath);
			// Removes the first matching node with its whole subtree.
			node.ParentNode.RemoveChild(node);
		}

		/// <summary>
		/// A node carrying crypto_key_ref reaches the converter as a copy holding the decrypted text.
		/// </summary>
		protected T GetNodeValue(XmlNode node)
		{
			XmlElement elem = node as XmlElement;
			if (elem != null && elem.HasAttribute(XmlConfig.tag.crypto_key_ref))
			{
				Cryptographer cryptographer = new Cryptographer(cryptoProviders[elem.GetAttribute(XmlConfig.tag.crypto_key_ref)]);
				// Decryption goes into a clone so the ciphertext stored in doc stays untouched;
				// Trim drops whitespace that indentation may add around it.
				XmlNode clear = elem.Clone();
				clear.InnerText = cryptographer.DecryptToUtf8Text(elem.InnerText.Trim());
				return outConverter(clear);
			}
			return outConverter(node);
		}

		protected void SetElementValue(XmlElement elem, T value)
		{
			XmlElement converted = inElemConverter(value);
			// Clearing the text removes all child nodes but keeps attributes, so crypto_key_ref
			// survives; the encrypted branch stores only the converted text and drops the
			// converter's attributes.
			elem.InnerText = string.Empty;
			if (elem.HasAttribute(XmlConfig.tag.crypto_key_ref))
				elem.InnerText = new Cryptographer(cryptoProviders[elem.GetAttribute(XmlConfig.tag.crypto_key_ref)]).EncryptToBase64Text(converted.InnerText);
			else
				CopyValue(converted, elem);
		}

		protected void CopyValue(XmlElement from, XmlElement to)
		{
			// Attributes of the same name are overwritten; other attributes already on the target
			// remain.
			foreach (XmlAttribute attr in from.Attributes)
				to.SetAttribute(attr.Name, attr.Value);
			foreach (XmlNode child in from.ChildNodes)
				to.AppendChild(doc.ImportNode(child, true));
		}
		
	}
}
