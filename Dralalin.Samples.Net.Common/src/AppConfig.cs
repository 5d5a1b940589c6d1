using System;
using System.Configuration;

namespace Dralalin.Samples.Net.Common {
	/// <summary>
	/// Provides access to application settings
	/// </summary>
	public class AppConfig {
		/// <summary>
		/// Reads from application settings a value as an int or defalt.
		/// </summary>
		/// <remarks>
		/// To define application settings, edit App.config file, following
		/// this format:<br/>
		/// &lt;?xml version="1.0" encoding="utf-8" ?&gt;<br/>
		/// &lt;configuration&gt;<br/>
		/// &lt;appSettings&gt;<br/>
		/// &lt;add key="foo" value="bar" /&gt;<br/>
		/// &lt;/appSettings&gt;
		/// &lt;/configuration&gt;
		/// </remarks>
		/// <param name="sName">Name of the key in config file</param>
		/// <param name="nDef">Default value to return if key is not defined</param>
		/// <returns>Int value</returns>
		public static int getInt(string sName,int nDef) {
			// A key that is absent returns null and falls back to the default; a key that is
			// present but not a valid int makes int.Parse throw rather than fall back.
			string sValue = ConfigurationSettings.AppSettings[sName];
			if (sValue!=null) {
				return int.Parse(sValue);
			}
			return nDef;
		} //getInt(string,int)

		/// <summary>
		/// Reads from application settings a value as an int.
		/// </summary>
		/// <param name="sName">Name of the key in config file</param>
		/// <returns>Int value</returns>
		public static int getInt(string sName) {
			// With no default given, an absent key yields 0, so 0 cannot be told apart from a
			// missing setting.
			return getInt(sName,0);
		} //getInt(string)

		/// <summary>
		/// Reads from application settings a value as a string or defalt.
		/// </summary>
		/// <param name="sName">Name of the key in config file</param>
		/// <param name="sDef">Default value to return if key is not defined</param>
		/// <returns>String</returns>
		public static string getStr(string sName,string sDef) {
			string sValue = ConfigurationSettings.AppSettings[sName];
			if (sValue!=null) {
				// A present but empty value is returned as is, not replaced by the default.
				return sValue;
			}
			return sDef;
		} //getStr(string,string)

		/// <summary>
		/// Reads from application settings a value as string.
		/// </summary>
		/// <param name="sName">Name of the key in config file</param>
		/// <returns>String</returns>
		public static string getStr(string sName) {
			// With no default given, an absent key yields an empty string, never null.
			return getStr(sName,"");
		} //getStr(string)
	}
}
