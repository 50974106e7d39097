/*
 * Creates objects by reflection from an assembly file path and a full type name. These come either
 * from XML (an attribute or child element of a node) or from an "assembly,class" string.
 * GetAssemblyName and GetClassName give back those two values for an existing object, so they can
 * be stored and later passed to CreateObject to make another instance of the same type.
 */
using System;
using System.Reflection;
using System.Xml;

namespace RALLAVIO.Common
{
	/// <summary>
	/// Summary description for ObjectFactory.
	/// </summary>
	public class ObjectFactory
	{
		public const string AssemblyTag = "assembly";
		public const string ClassTag = "class";
		
		public static object CreateObject(XmlElement root, string sXpath)
		{
			// A missing node gives null rather than an exception; a node that is not an element
			// makes the cast throw.
			XmlNode node = root.SelectSingleNode(sXpath);

			if (node == null)
			{
				return null;
			}

			return CreateObject((XmlElement) node);
		}

		public static object CreateObject(XmlElement elem)
		{
			string sAssembly = null;
			string sClass = null;

			// An attribute wins over a child element of the same name, and the sources may be
			// mixed, for example the assembly as an attribute and the class as child text.
			if (elem.HasAttribute(AssemblyTag))
			{	
				sAssembly = elem.GetAttribute(AssemblyTag);
			}
			else
			{
				XmlNode nodeAssembly = elem.SelectSingleNode(AssemblyTag);
				if (nodeAssembly != null)
				{
					sAssembly = nodeAssembly.InnerText;
				}
			}

			if (elem.HasAttribute(ClassTag))
			{
				sClass = elem.GetAttribute(ClassTag);
			}
			else
			{
				XmlNode nodeClass   = elem.SelectSingleNode(ClassTag);
				if (nodeClass != null)
				{
					sClass = nodeClass.InnerText;
				}
			}

			// A missing part yields null here, whereas the path-based overload throws for a
			// missing file or type.
			if (sAssembly == null || sClass == null)
			{
				return null;
			}

			return CreateObject(sAssembly, sClass);
		}

		public static object CreateObject(string sAssemblyPath, string sClassName)
		{			
			if (!System.IO.File.Exists(sAssemblyPath))
			{
				throw new System.ArgumentException("File is not found: " + sAssemblyPath);				
			}

			Assembly assembly = Assembly.LoadFrom(sAssemblyPath);

			// GetType is case-sensitive and needs the namespace-qualified name, while
			// CreateInstance is asked to ignore case. The type needs a public parameterless
			// constructor for CreateInstance to succeed.
			Type type = assembly.GetType(sClassName);

			if (type == null)
			{
				throw new ArgumentException(String.Format("Type \"{0}\" not found in the assembly: {1}", sClassName, sAssemblyPath));
			}

			object obj = assembly.CreateInstance(sClassName, true);

			if (obj == null)
			{
				throw new Exception(String.Format("Object of '{0}' was not created", sClassName));
			}

			return obj;
		}

		public static object CreateObject(string sAssemblyClass)
		{
			char[] delimiter = new char[]{','};

			string[] asm_class = sAssemblyClass.Split(delimiter);

			// Exactly one comma is required, and the parts are not trimmed, so "lib.dll, Ns.Type"
			// passes a class name with a leading space.
			if (asm_class.Length == 2)
			{
				string sAssemblyPath = asm_class[0];
				string sClassName    = asm_class[1];

				return CreateObject(sAssemblyPath, sClassName);
			}
			else
			{
				throw new Exception(String.Format("Format of the comma delimited string parameter 'Assembly,class': '{0}' is invalid", sAssemblyClass));
			}
		}

		public static string GetAssemblyName(object obj)
		{
			Assembly assm = Assembly.GetAssembly(obj.GetType());

			if (assm == null)
			{
				throw new Exception(String.Format("Assembly for the type {0} cannot be determined", obj.GetType().Name));
			}

			return assm.Location;
		}
			
		public static string GetClassName(object obj)
		{
			return obj.GetType().FullName;
		}
	}
}
