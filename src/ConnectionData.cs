using System.Collections.Generic;
using System.Xml;

namespace FoxTerm
{
	/// <summary>
	/// A class that represents a set of connection constants.  This class allows for the loading and storing of connect constants to file. 
	/// </summary>
	public class ConnectionData
	{
		/*****************************************************************
		 * Strings used to describe the XML elements/attributes
		 *****************************************************************/
		/// <summary>
		/// Name used for the alias element when listed in a connect file 
		/// </summary>
		public static readonly string ATTR_NAME_ALIAS = "alias";
		/// <summary>
		/// Name used for the connect-info subcategory element 
		/// </summary>
		public static readonly string ATTR_NAME_SUB_CATEGORY_CONNECTION = "Connection";
		/// <summary>
		/// Name used for the format subcategory element 
		/// </summary>
		public static readonly string ATTR_NAME_SUB_CATEGORY_FORMATTING = "Formatting";
		/// <summary>
		/// Name used for the log subcategory element 
		/// </summary>
		public static readonly string ATTR_NAME_SUB_CATEGORY_LOGGING = "Logging";
		/// <summary>
		/// Name used for the window subcategory element 
		/// </summary>
		public static readonly string ATTR_NAME_SUB_CATEGORY_WINDOW = "Window";
		/// <summary>
		/// Name used for the trigger group subcategory element 
		/// </summary>
		public static readonly string ATTR_NAME_SUB_CATEGORY_TRIGGER_GROUP = "TriggerGroup";
		/// <summary>
		/// Name used for the trigger instance subcategory element 
		/// </summary>
		public static readonly string ATTR_NAME_SUB_CATEGORY_TRIGGER_INSTANCE = "TriggerInstance";


		/// <summary>
		/// Name used for the receive flush interval attribute element 
		/// </summary>
		public static readonly string ATTR_NAME_RECEIVE_FLUSH_INTERVAL = "RecFlushInterval";
		/// <summary>
		/// Name used for the start up macro file element 
		/// </summary>
		public static readonly string ATTR_NAME_START_UP_MACRO_FILENAME = "StartupMacro";


		/// <summary>
		/// Name used for the terminal foreground color element  
		/// </summary>
		public static readonly string ATTR_NAME_FONT_COLOR_FORE = "FontColorFore";
		/// <summary>
		/// Name used for the terminal background color element  
		/// </summary>
		public static readonly string ATTR_NAME_FONT_COLOR_BACK = "FontColorBkgd";
		/// <summary>
		/// Name used for the font size element  
		/// </summary>
		public static readonly string ATTR_NAME_FONT_SIZE = "FontSize";
		/// <summary>
		/// Name used for the font family element  
		/// </summary>
		public static readonly string ATTR_NAME_FONT_FAMILY = "FontFamily";
		/// <summary>
		/// Name used for the font style element  
		/// </summary>
		public static readonly string ATTR_NAME_FONT_STYLE = "FontStyle";
		/// <summary>
		/// Name used for the font subscript element  
		/// </summary>
		public static readonly string ATTR_NAME_FONT_SCRIPT = "FontScript";
		/// <summary>
		/// Name used for the line wrap element
		/// </summary>
		public static readonly string ATTR_NAME_LINE_WRAP = "LineWrap";
		/// <summary>
		/// Name used for the character echo element
		/// </summary>
		public static readonly string ATTR_NAME_ECHO = "CharacterEcho";
		/// <summary>
		/// Name used for the output format element
		/// </summary>
		public static readonly string ATTR_NAME_OUTPUT_FORMAT = "OutputFormat";
		/// <summary>
		/// Name used for the encoding element  
		/// </summary>
		public static readonly string ATTR_NAME_ENCODING = "Encoding";
		/// <summary>
		/// Name used for the newline element  
		/// </summary>
		public static readonly string ATTR_NAME_NEWLINE = "NewlineCtrl";


		/// <summary>
		/// Name used for the log filename element  
		/// </summary>
		public static readonly string ATTR_NAME_LOG_FILENAME = "LogFilename";
		/// <summary>
		/// Name used for the log on startup element  
		/// </summary>
		public static readonly string ATTR_NAME_LOG_AT_STARTUP = "LogAtStartup";
		/// <summary>
		/// Name used for the timestamp format element  
		/// </summary>
		public static readonly string ATTR_NAME_TIMESTAMP_FORMAT = "TimestampFormat";
		/// <summary>
		/// Name used for the timestamp only log element  
		/// </summary>
		public static readonly string ATTR_NAME_TIMESTAMP_LOG_ONLY = "TimestampInLogOnly";
		/// <summary>
		/// Name used for the loggin daily element  
		/// </summary>
		public static readonly string ATTR_NAME_LOG_DAILY = "DailyLogs";
		/// <summary>
		/// Name used for the use new postifx element  
		/// </summary>
		public static readonly string ATTR_NAME_LOG_USE_POSTFIX = "UsePostFix";
		/// <summary>
		/// Name used for the log timestamp format element  
		/// </summary>
		public static readonly string ATTR_NAME_LOG_PREFIX_TIMESTAMP_FORMAT = "LogFileTimestampFormat";
		/// <summary>
		/// Name used for the new log time element  
		/// </summary>
		public static readonly string ATTR_NAME_LOG_NEW_LOG_TIME = "NewLogTime";
		/// <summary>
		/// Name used for the window x coor element  
		/// </summary>
		public static readonly string ATT_NAME_WIN_LOC_X = "LocX";
		/// <summary>
		/// Name used for the window y coor element  
		/// </summary>
		public static readonly string ATT_NAME_WIN_LOC_Y = "LocY";
		/// <summary>
		/// Name used for the window x size element  
		/// </summary>
		public static readonly string ATT_NAME_WIN_SIZE_X = "SizeX";
		/// <summary>
		/// Name used for the window y size element  
		/// </summary>
		public static readonly string ATT_NAME_WIN_SIZE_Y = "SizeY";
		/// <summary>
		/// Name used for the min window buffer element  
		/// </summary>
		public static readonly string ATT_NAME_WIN_BUFFER = "MinBufferSize";


		/// <summary>
		/// Name used for the macro element
		/// </summary>
		public static readonly string ATT_NAME_MACRO = "FoxTermMacro";
		/// <summary>
		/// Name used for the external macro element
		/// </summary>
		public static readonly string ATT_NAME_EXTERNAL_SCRIPT = "ExternalScript";
		/// <summary>
		/// Name used for the trigger sequence element
		/// </summary>
		public static readonly string ATT_NAME_TRIGGER_SEQ = "TriggerSequence";

		internal bool AutomaticActionsTrusted = true;

		private string m_sAliasElementSubstitute = "";
		private string m_sElementRoot = "";

		private ConnectionData m_defaultChecker;
		private Dictionary<string, string> m_attrDict = new Dictionary<string, string>();
		private Dictionary<string, string> m_connDict = new Dictionary<string, string>();
		private Dictionary<string, string> m_formatDict = new Dictionary<string, string>();
		private Dictionary<string, string> m_logDict = new Dictionary<string, string>();
		private Dictionary<string, string> m_windowDict = new Dictionary<string, string>();
		private Dictionary<string, string> m_triggerDict = new Dictionary<string, string>();

		/// <summary>
		/// Creates a new connection data object
		/// </summary>
		/// <param name="sElementRoot">The name used when output to XML </param>
		/// <param name="sAliasElementSubstitute">The key to use to substitute when the alias is left blank </param>
		public ConnectionData(string sElementRoot, string sAliasElementSubstitute)
		{
			m_sElementRoot = sElementRoot;
			m_sAliasElementSubstitute = sAliasElementSubstitute;

			//Set defaults
			m_connDict[ATTR_NAME_RECEIVE_FLUSH_INTERVAL] = "30";
			m_connDict[ATTR_NAME_START_UP_MACRO_FILENAME] = "";

			m_formatDict[ATTR_NAME_FONT_COLOR_FORE] = "Black";
			m_formatDict[ATTR_NAME_FONT_COLOR_BACK] = "White";
			m_formatDict[ATTR_NAME_FONT_SIZE] = "9";
			m_formatDict[ATTR_NAME_FONT_FAMILY] = "Courier New";
			m_formatDict[ATTR_NAME_FONT_STYLE] = "Normal";
			m_formatDict[ATTR_NAME_LINE_WRAP] = "false";
			m_formatDict[ATTR_NAME_ECHO] = "false";
			m_formatDict[ATTR_NAME_OUTPUT_FORMAT] = "textFormat";
			m_formatDict[ATTR_NAME_ENCODING] = "Latin-1";
			m_formatDict[ATTR_NAME_NEWLINE] = "default";
			m_formatDict[ATTR_NAME_FONT_SCRIPT] = "0";

			m_logDict[ATTR_NAME_LOG_FILENAME] = "";
			m_logDict[ATTR_NAME_LOG_AT_STARTUP] = "false";
			m_logDict[ATTR_NAME_TIMESTAMP_FORMAT] = "[M/d HH:mm:ss.f]";
			m_logDict[ATTR_NAME_TIMESTAMP_LOG_ONLY] = "false";
			m_logDict[ATTR_NAME_LOG_DAILY] = "";
			m_logDict[ATTR_NAME_LOG_USE_POSTFIX] = "";
			m_logDict[ATTR_NAME_LOG_PREFIX_TIMESTAMP_FORMAT] = "yyMMdd";
			m_logDict[ATTR_NAME_LOG_NEW_LOG_TIME] = "";

			m_windowDict[ATT_NAME_WIN_LOC_X] = "";
			m_windowDict[ATT_NAME_WIN_LOC_Y] = "";
			m_windowDict[ATT_NAME_WIN_SIZE_X] = "";
			m_windowDict[ATT_NAME_WIN_SIZE_Y] = "";
			m_windowDict[ATT_NAME_WIN_BUFFER] = "30000";

			m_triggerDict[ATT_NAME_MACRO] = "";
			m_triggerDict[ATT_NAME_EXTERNAL_SCRIPT] = "";
			m_triggerDict[ATT_NAME_TRIGGER_SEQ] = "";
		}

		/// <summary>
		/// Creats and returns the XML elements associated with the data stored here
		/// </summary>
		/// <returns> The generated element </returns>
		public XmlElement xmlElement(XmlDocument xmlDoc)
		{
			// Attributes such as the alias are always written, with no comparison against
			// defaults.
			XmlElement root = xmlDoc.CreateElement("", m_sElementRoot, "");
			foreach (KeyValuePair<string, string> kvp in m_attrDict)
			{
				root.SetAttribute(kvp.Key, kvp.Value);
			}

			loadChild(xmlDoc, m_connDict, ATTR_NAME_SUB_CATEGORY_CONNECTION, ref root);
			loadChild(xmlDoc, m_formatDict, ATTR_NAME_SUB_CATEGORY_FORMATTING, ref root);
			loadChild(xmlDoc, m_logDict, ATTR_NAME_SUB_CATEGORY_LOGGING, ref root);
			loadChild(xmlDoc, m_windowDict, ATTR_NAME_SUB_CATEGORY_WINDOW, ref root);
			loadChildren(xmlDoc, m_triggerDict, ATTR_NAME_SUB_CATEGORY_TRIGGER_GROUP, ATTR_NAME_SUB_CATEGORY_TRIGGER_INSTANCE, ref root);

			return root;
		}

		/// <summary>
		/// Returns the alias which matched the given string
		/// </summary>
		public string getAlias(string sName)
		{
			bool bIsAttr = m_attrDict.ContainsKey(sName);
			// Substitution applies only once an alias attribute has been stored as "". An alias
			// never set returns "" below. The substitute value comes from the connection settings.
			// For the IP address key with a port present, host and port are joined, so "myhost"
			// and "23" give "myhost:23".
			if (bIsAttr && sName == ATTR_NAME_ALIAS && m_attrDict[sName] == "" && m_sAliasElementSubstitute != "" && m_connDict.ContainsKey(m_sAliasElementSubstitute))
			{
				if (m_sAliasElementSubstitute == TelnetData.ELEM_NAME_IP_ADDRESS && m_connDict.ContainsKey(TelnetData.ELEM_NAME_PORT))
				{
					return m_connDict[m_sAliasElementSubstitute] + ":" + m_connDict[TelnetData.ELEM_NAME_PORT];
				}
				else
				{
					return m_connDict[m_sAliasElementSubstitute];
				}
			}
			else if (bIsAttr)
			{
				return m_attrDict[sName];
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Sets an alias to the given string value
		/// </summary>
		public void SetAlias(string sName, string sValue)
		{
			// Any name stored here becomes an attribute on the root element when the XML is
			// generated.
			m_attrDict[sName] = sValue;
		}

		/// <summary>
		/// Returns the element which matched the given string
		/// </summary>
		public string getElement(string sName)
		{
			string sRet = "";
			// Lookups go through connection, format, log, window and trigger in that order, and
			// the first category holding the key wins. An unknown key returns "", the same as a
			// stored empty value.
			if (m_connDict.ContainsKey(sName))
				sRet = m_connDict[sName];
			else if (m_formatDict.ContainsKey(sName))
				sRet = m_formatDict[sName];
			else if (m_logDict.ContainsKey(sName))
				sRet = m_logDict[sName];
			else if (m_windowDict.ContainsKey(sName))
				sRet = m_windowDict[sName];
			else if (m_triggerDict.ContainsKey(sName))
				sRet = m_triggerDict[sName];
			return sRet;
		}

		/// <summary>
		/// Sets a connnection element to the given string
		/// </summary>
		public void SetConn(string sName, string sValue)
		{
			// The setters do not check which category a key belongs to. A key stored in more than
			// one category is read back from the first one in getElement's order.
			m_connDict[sName] = sValue;
		}

		/// <summary>
		/// Sets a log element to the given string
		/// </summary>
		public void SetLog(string sName, string sValue)
		{
			// Whitespace-only timestamp formats are stored as "". Because the default is
			// non-empty, this is then written as an empty element rather than as whitespace text.
			if (sName == ATTR_NAME_TIMESTAMP_FORMAT && string.IsNullOrWhiteSpace(sValue))
				sValue = "";
			m_logDict[sName] = sValue;
		}

		/// <summary>
		/// Sets a format element to the given string
		/// </summary>
		public void SetFormat(string sName, string sValue)
		{
			m_formatDict[sName] = sValue;
		}

		/// <summary>
		/// Sets a window element to the given string
		/// </summary>
		public void SetWindow(string sName, string sValue)
		{
			m_windowDict[sName] = sValue;
		}

		/// <summary>
		/// Sets a trigger element to the given string
		/// </summary>
		public void SetTrigger(string sName, string sValue)
		{
			m_triggerDict[sName] = sValue;
		}

		/// <summary>
		/// Returns whether a connection type exists
		/// </summary>
		public bool containsConn(string sName)
		{
			return m_connDict.ContainsKey(sName);
		}

		/// <summary>
		/// Returns whether a format type exists
		/// </summary>
		public bool containsFormat(string sName)
		{
			return m_formatDict.ContainsKey(sName);
		}

		/// <summary>
		/// Returns whether a log type exists
		/// </summary>
		public bool containsLog(string sName)
		{
			return m_logDict.ContainsKey(sName);
		}

		/// <summary>
		/// Returns whether a window type exists
		/// </summary>
		public bool containsWindow(string sName)
		{
			return m_windowDict.ContainsKey(sName);
		}

		/// <summary>
		/// Returns whether a trigger type exists
		/// </summary>
		public bool containsTrigger(string sName)
		{
			return m_triggerDict.ContainsKey(sName);
		}

		/// <summary>
		/// Adds the element from "dict" to the XML
		/// </summary>
		/// <param name="xmlDoc"> Document to add attributes to </param>
		/// <param name="dict"> Dictionary filled with connection parameters </param>
		/// <param name="elementName"> What to call the root element </param>
		/// <param name="root"> root element of the document </param>
		private void loadChild(XmlDocument xmlDoc, Dictionary<string, string> dict, string elementName,
			ref XmlElement root)
		{
			bool bWroteElement = false;
			// The element is created up front but discarded if no value turns out to differ from
			// its default.
			var subElement = xmlDoc.CreateElement("", elementName, "");
			foreach (KeyValuePair<string, string> kvp in dict)
			{
				// Only values differing from the defaults are written. An empty value differing
				// from a non-empty default is still written, as an element with no text. For
				// example, TimestampFormat set to "" gives an empty TimestampFormat element, which
				// differs from the element being absent.
				if (!isDefault(kvp.Key, kvp.Value))
				{
					bWroteElement = true;
					var attr = xmlDoc.CreateElement(kvp.Key);
					if (!string.IsNullOrEmpty(kvp.Value))
					{
						attr.InnerText = kvp.Value;
					}
					subElement.AppendChild(attr);
				}
			}

			// The subcategory is attached only if at least one value was written. A connection
			// with all default values produces a root element carrying only its attributes.
			if (bWroteElement)
			{
				root.AppendChild(subElement);
			}
		}

		/// <summary>
		/// Adds the items from <paramref name="dict"/> to the xml, all elements of <paramref name="dict"/> will be 
		/// children of a new instance of <paramref name="instanceName"/> in the xml
		/// </summary>
		/// <param name="xmlDoc"> Document to add attributes to  </param>
		/// <param name="dict"> Dictionary containing the items </param>
		/// <param name="groupName"> Element to use as the parent for the instance </param>
		/// <param name="instanceName"> Element to use as the instance of the XML </param>
		/// <param name="root"> The root item to append the instance with children of <paramref name="dict"/>  to   </param>
		private void loadChildren(XmlDocument xmlDoc, Dictionary<string, string> dict, string groupName,
			string instanceName, ref XmlElement root)
		{
			bool bWroteElement = false;
			var subElement = xmlDoc.CreateElement("", groupName, "");
			// All trigger values go into a single TriggerInstance under one TriggerGroup. Both are
			// left out when every trigger value is default.
			var child = xmlDoc.CreateElement("", instanceName, "");
			foreach (KeyValuePair<string, string> kvp in dict)
			{
				if (!isDefault(kvp.Key, kvp.Value))
				{
					bWroteElement = true;
					var attr = xmlDoc.CreateElement(kvp.Key);
					if (!string.IsNullOrEmpty(kvp.Value))
					{
						attr.InnerText = kvp.Value;
					}
					child.AppendChild(attr);
				}
			}

			if (bWroteElement)
			{
				subElement.AppendChild(child);
				root.AppendChild(subElement);
			}
		}

		/// <summary>
		/// Returns true if the given pair is the default element
		/// </summary>
		/// <param name="sKey"> Key used to decide the search then </param>
		/// <param name="sValue"><paramref name="sValue"/> is the value to check against </param>
		/// <returns> Returns if the value equals what was set by default for the given key </returns>
		protected virtual bool isDefault(string sKey, string sValue)
		{
			// The default checker is a plain ConnectionData built once on first use, so only the
			// base defaults set in the constructor count. Keys added only by a subclass are absent
			// from it, and getElement returns "" for them. An empty value for such a key therefore
			// counts as default and is left out.
			if (m_defaultChecker == null)
			{
				m_defaultChecker = new ConnectionData("", "");
			}

			// The comparison is exact and case-sensitive, so "False" is not treated as matching
			// the default "false".
			bool bRet = m_defaultChecker.getElement(sKey) == sValue;
			// These keys have non-empty defaults, such as "30" and "false", yet an empty value for
			// them is also treated as default. It is left out of the XML instead of being written
			// as an empty element.
			if (!bRet && sValue == "")
			{
				if (sKey == ConnectionData.ATTR_NAME_RECEIVE_FLUSH_INTERVAL || sKey == ConnectionData.ATTR_NAME_LINE_WRAP ||
					sKey == ConnectionData.ATTR_NAME_ECHO ||
					sKey == ConnectionData.ATTR_NAME_OUTPUT_FORMAT || sKey == ConnectionData.ATTR_NAME_NEWLINE ||
					sKey == ConnectionData.ATTR_NAME_LOG_AT_STARTUP)
				{
					bRet = true;
				}
			}
			return bRet;
		}
	}
}
