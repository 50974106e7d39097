/*
 * Typed access to values under the standard registry roots. Each static root is a
 * WindowsRegistryKey holding one WindowsRegistryValue per supported type, and each of those shares
 * the root's name. Every read or write builds the path as root name, backslash, subkey, then calls
 * Registry.GetValue or Registry.SetValue, with no caching between calls.
 */
using System;
using Microsoft.Win32;

namespace RALLAVIO.Common
{
	public class WindowsRegistry
	{
		public WindowsRegistry()
		{
		}

		public static readonly WindowsRegistryKey CurrentUser = new WindowsRegistryKey(WindowsRegistryKey.eWindowsRegistryKey.HKEY_CURRENT_USER);
		public static readonly WindowsRegistryKey LocalMachine = new WindowsRegistryKey(WindowsRegistryKey.eWindowsRegistryKey.HKEY_LOCAL_MACHINE);
		public static readonly WindowsRegistryKey ClassesRoot = new WindowsRegistryKey(WindowsRegistryKey.eWindowsRegistryKey.HKEY_CLASSES_ROOT);
		public static readonly WindowsRegistryKey CurrentConfig = new WindowsRegistryKey(WindowsRegistryKey.eWindowsRegistryKey.HKEY_CURRENT_CONFIG);
		public static readonly WindowsRegistryKey Users = new WindowsRegistryKey(WindowsRegistryKey.eWindowsRegistryKey.HKEY_USERS);

        public class WindowsRegistryKey
		{
			public enum eWindowsRegistryKey
			{
				HKEY_CURRENT_USER,
				HKEY_LOCAL_MACHINE,
				HKEY_CLASSES_ROOT,
				HKEY_CURRENT_CONFIG,
				HKEY_USERS,
			}

			protected string keyName;
            protected WindowsRegistryValue<string> stringValue;
            protected WindowsRegistryValue<bool> boolValue;
            protected WindowsRegistryValue<int> intValue;
            protected WindowsRegistryValue<long> longValue;
            protected WindowsRegistryValue<string[]> multiStringValue;

			public WindowsRegistryKey(eWindowsRegistryKey key)
			{
				// The enum member names spell the root names that Registry.GetValue and SetValue
				// expect at the start of a path, so they must keep this exact spelling.
				keyName = key.ToString();
				stringValue = new WindowsRegistryValue<string>(keyName);
				boolValue = new WindowsRegistryValue<bool>(keyName);
				intValue = new WindowsRegistryValue<int>(keyName);
				longValue = new WindowsRegistryValue<long>(keyName);
				multiStringValue = new WindowsRegistryValue<string[]>(keyName);
			}
			public WindowsRegistryValue<string> String
			{
				get{return this.stringValue;}
			}
			public WindowsRegistryValue<bool> Boolean
			{
				get{return this.boolValue;}
			}
			public WindowsRegistryValue<int> Integer
			{
				get{return this.intValue;}
			}
			public WindowsRegistryValue<long> Long
			{
				get{return this.longValue;}
			}
			public WindowsRegistryValue<string[]> MultiString
			{
				get{return this.multiStringValue;}
			}
		}
        public class WindowsRegistryValue<T>
		{
			protected string keyName;
			public WindowsRegistryValue(string keyName)
			{
				this.keyName = keyName;
			}

			public T GetValue(string subKey,string valueName)
			{
				// With null as the default, a missing value and a missing subkey both come back as
				// null and are turned into an exception.
				object returnValue = Registry.GetValue(keyName + "\\" + subKey,valueName,null);
				if(returnValue == null)
					throw new ApplicationException("Registry value does not exist: " + keyName + "\\" + subKey + "\\" + valueName);
				// A value stored as text (a bool or a long) or as a DWORD (an int read as long) is
				// converted to T.
				return returnValue is T ? (T)returnValue : (T)Convert.ChangeType(returnValue, typeof(T));
			}
			public T GetValue(string subKey,string valueName,T defaultValue)
			{
				object returnValue = Registry.GetValue(keyName + "\\" + subKey,valueName,null);
				if(returnValue == null)
					return defaultValue;
				// The direct cast comes first because string[] has no IConvertible support, so
				// ChangeType could not handle MultiString values.
				return returnValue is T ? (T)returnValue : (T)Convert.ChangeType(returnValue, typeof(T));

			}
			/// <summary>
			/// Registry.SetValue creates the subkey when missing and picks the kind from the
			/// runtime type: int becomes a DWORD and string[] a multi-string, while bool and long
			/// are stored as text, e.g. true is written as "True" and reads back through
			/// ChangeType.
			/// </summary>
			public void SetValue(string subKey,string valueName,T value)
			{
				Registry.SetValue(keyName + "\\" + subKey,valueName,value);
			}
		}

	}
}
