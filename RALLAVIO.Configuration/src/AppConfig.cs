using System;
using System.Configuration;

namespace RALLAVIO.Configuration
{
	/// <summary>
	/// Provides properties to access 
	/// application configuration file parameters.
	/// </summary>
	/// <remarks>
	/// This class encapsulates access to an application's
	/// configuration file required. If any parameter is missing,
	/// exception is thrown. Exception is also thrown if the parameter
	/// cannot be converted to the requested type.
	/// </remarks>
	public class AppConfig
	{
		/// <summary>
		/// All members are static; the instance has no state.
		/// </summary>
		public AppConfig()
		{
		}

		/// <summary>
		/// The parameter is looked up in the configuration file
		/// </summary>
		/// <param name="sTagName">
		/// Configuration file key.
		/// </param>
		public static string GetString(string sTagName)
		{
			// A missing key is reported as an exception; a present but empty value is returned as
			// it is.
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				throw new Exception(string.Format("Configuration parameter: {0} is missing", sTagName));
			return sTagValue;
		}

		/// <summary>
		/// The parameter is looked up in the configuration file
		/// </summary>
		/// <param name="sTagName">
		/// Configuration file key.
		/// </param>
		public static string GetString(string sTagName, string sDefaultValue)
		{
			// Only a missing key gives the default; an empty value is returned, not the default.
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				return sDefaultValue;
			return sTagValue;
		}

		public static DateTime GetDateTime(string sTagName)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				throw new Exception(string.Format("Configuration parameter: {0} is missing", sTagName));
			// Conversion follows the current culture; a value that does not parse throws even
			// though the key exists.
			return Convert.ToDateTime(sTagValue);
		}

		public static DateTime GetDateTime(string sTagName, DateTime DefaultValue)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				return DefaultValue;

			// The default covers only a missing key; an unparsable value still throws.
			return Convert.ToDateTime(sTagValue);
		}

		public static int GetInt(string sTagName)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				throw new Exception(string.Format("Configuration parameter: {0} is missing", sTagName));
		// Convert.ToInt32 throws FormatException on text and OverflowException outside the Int32
		// range.
		return Convert.ToInt32(sTagValue);
		}

		public static int GetInt(string sTagName, int nDefaultValue)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				return nDefaultValue;
			// The default covers only a missing key; "abc" still throws.
			return Convert.ToInt32(sTagValue);
		}

		public static double GetDouble(string sTagName)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				throw new Exception(string.Format("Configuration parameter: {0} is missing", sTagName));
			return Convert.ToDouble(sTagValue);
		}

		public static double GetDouble(string sTagName, double dDefaultValue)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				return dDefaultValue;
			return Convert.ToDouble(sTagValue);
		}

		public static bool GetBoolean(string sTagName)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				throw new Exception(string.Format("Configuration parameter: {0} is missing", sTagName));
			// Only "True" or "False", in any case, parse; "1" or "yes" throw.
			return Convert.ToBoolean(sTagValue);
		}

		public static bool GetBoolean(string sTagName, bool bDefaultValue)
		{
			string sTagValue = ConfigurationSettings.AppSettings[sTagName];
			if(sTagValue == null)
				return bDefaultValue;
			// The default covers only a missing key; an unparsable value still throws.
			return Convert.ToBoolean(sTagValue);
		}

		public static object GetSection(string sConfigSectionName)
		{
			// The result depends on the section handler declared in the configuration file.
			object obj = ConfigurationSettings.GetConfig(sConfigSectionName);

			if(obj == null)
				throw new Exception(string.Format("Configuration section: {0} is missing", sConfigSectionName));

			return obj;
		}

		public static object GetSection(string sConfigSectionName, object objDefault)
		{
			object obj = ConfigurationSettings.GetConfig(sConfigSectionName);

			// A declared section that yields null is treated like a missing one.
			if(obj == null)
				return objDefault;

			return obj;
		}
	} // class
} // namespace
