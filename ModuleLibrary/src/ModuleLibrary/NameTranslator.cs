/*
 * Loads one section of a mapping file and maps each device and channel pair in it to a module
 * address, a channel address and an optional config string. The constructor parses the file with
 * the reserved words Family and Device, so the chosen section is a Family whose nested Device
 * sections hold channel elements. It then fills three lookup tables, validates every channel and
 * counts modules. The Test and Get methods answer from those tables or from the parsed section,
 * and errors go to ScriptLogger's end-script log.
 */
using System;
using System.Collections.Generic;
using ModuleLogger;

namespace ModuleLibrary
{
	public class NameTranslator
	{
		#region [Constants]
		/// <summary>
		/// Joins device and channel names into table keys, e.g. "Lamp#Red", and joins module and
		/// channel numbers in CheckChannels. The parser only accepts \w+ names, so no name contains
		/// '#'.
		/// </summary>
		public static readonly string CONNECTION_CHAR = "#";
		#endregion

		/// <summary>
		/// Positions in an element's parameter list: "Red 3 1 cfg" gives module 3, channel 1 and
		/// config "cfg".
		/// </summary>
		enum ELEMENT_INDEX { MODULEADDR = 0, CHANNELADDR = 1, CONFIGSTR = 2 }
		ScriptLogger m_log = ScriptLogger.Instance;

		ParsedSection m_section;

		Dictionary<string, byte> m_moduleAddr = new Dictionary<string, byte>();
		Dictionary<string, byte> m_channelAddr = new Dictionary<string, byte>();
		Dictionary<string, string> m_configStr = new Dictionary<string, string>();

		int m_modulesCount;

		static readonly string[] RESERVED_WORDS = { "Family", "Device" };

		/// <summary>
		/// channelCount is the exclusive upper bound for channel addresses.
		/// multipleChannelDefinition lets two channels share a module and channel pair, and
		/// channelConfigRequired demands the third parameter. A parse failure throws straight out
		/// of the constructor. CheckChannels reads the tables that CreateMappingTables fills, so
		/// they must run in this order.
		/// </summary>
		public NameTranslator(string filename, string sectionName, byte channelCount, bool multipleChannelDefinition, bool channelConfigRequired)
		{
			LogMessage(ScriptLogger.MsgSeverity.DEBUG_INFO, "Parsing file '" + filename + "' with section '" + sectionName + "'.");

			ParsedSection inputFile = ConfigFileParser.GetParsedFile(filename, RESERVED_WORDS);
			LogMessage(ScriptLogger.MsgSeverity.DEBUG_INFO, "File parsing finished successfully.");

			try
			{
				// A missing section goes to LogEndScript, and m_section then stays null.
				m_section = inputFile.SectionDict[sectionName];
			}
			catch
			{
				LogEndScript("Desired section '" + sectionName + "' not found.");
			}

			CreateMappingTables();

			CheckChannels(channelCount, multipleChannelDefinition, channelConfigRequired);

			CountModules();
		}

		#region [Private methods]
		/// <summary>
		/// byte.Parse accepts 0 to 255. A non-number or an out-of-range value goes to LogEndScript,
		/// and if that returns, the entry is still added with zero addresses and a null config
		/// string.
		/// </summary>
		void CreateMappingTables()
		{
			m_moduleAddr.Clear();

			byte moduleAddr, channelAddr;
			string configStr;
			List<string> paramList;

			foreach (string devName in GetDeviceNames())
			{
				foreach (string chanName in GetDeviceChannelNames(devName))
				{
					moduleAddr = 0;
					channelAddr = 0;
					configStr = null;
					paramList = null;
					try
					{
						paramList = m_section.SectionDict[devName].ElementDict[chanName];
						moduleAddr = byte.Parse(paramList[(int)ELEMENT_INDEX.MODULEADDR]);
						channelAddr = byte.Parse(paramList[(int)ELEMENT_INDEX.CHANNELADDR]);
						if (paramList.Count > (int)ELEMENT_INDEX.CONFIGSTR)
						{
							configStr = paramList[(int)ELEMENT_INDEX.CONFIGSTR];
						}
					}
					catch (Exception e)
					{
						LogEndScript("CreateMappingTables: " + e.Message);
					}

					// Keys do not repeat, because the parser rejects repeated device names and
					// repeated channel names within a device.
					m_moduleAddr.Add(devName + CONNECTION_CHAR + chanName, moduleAddr);
					m_channelAddr.Add(devName + CONNECTION_CHAR + chanName, channelAddr);
					m_configStr.Add(devName + CONNECTION_CHAR + chanName, configStr);
				}
			}
		}

		/// <summary>
		/// For every channel, checks that its address is below channelCount. Unless
		/// multipleChannelDefinition is set, it also checks that no earlier channel used the same
		/// module and channel numbers, so two channels at 3#1 fail. With channelConfigRequired, a
		/// missing third parameter fails too.
		/// </summary>
		void CheckChannels(byte channelCount, bool multipleChannelDefinition, bool channelConfigRequired)
		{
			List<string> parsedAddrPairs = new List<string>();

			byte moduleAddr, channelAddr;
			string parsedAddrPair;

			foreach (string devName in GetDeviceNames())
			{
				foreach (string chanName in GetDeviceChannelNames(devName))
				{
					moduleAddr = GetDeviceChannelModuleAddr(devName, chanName);
					channelAddr = GetDeviceChannelAddr(devName, chanName);

					if (channelAddr >= channelCount)
					{
						LogEndScript("Channel address out of bounds. Device '" + devName + "', Channel '" + chanName + "'.");
					}

					if (!multipleChannelDefinition)
					{
						parsedAddrPair = moduleAddr.ToString() + CONNECTION_CHAR + channelAddr.ToString();
						if (parsedAddrPairs.Contains(parsedAddrPair))
						{ 
							LogEndScript("Multiple definitions of same channel is not allowed. Device '" + devName + "', Channel '" + chanName + "'.");
						}
						else
						{
							parsedAddrPairs.Add(parsedAddrPair);
						}
					}

					if (channelConfigRequired && (GetDeviceChannelConfigStr(devName, chanName) == null))
					{
						LogEndScript("No configuration string for channel '" + chanName + "' on device '" + devName + "'.");
					}
				}
			}
		}

		/// <summary>
		/// The count is the highest module address plus one, so addresses 0, 2 and 5 give 6, not 3.
		/// With no channels it stays 0.
		/// </summary>
		void CountModules()
		{
			m_modulesCount = 0;
			byte modNumber;

			foreach (ParsedSection devSec in m_section.SectionList)
			{
				foreach (ParsedElement channel in devSec.ElementList)
				{
					try
					{
						modNumber = byte.Parse(channel.ElementParams[(int)ELEMENT_INDEX.MODULEADDR]);
						if (modNumber >= m_modulesCount)
						{
							m_modulesCount = modNumber;
							m_modulesCount++;
						}
					}
					catch (Exception e)
					{
						LogEndScript("First parameter parsing error in device '" + devSec.SectionName + "' and Element '" + channel.ElementName + "': " + e.Message);
					}
				}
			}
		}

		#region [Basic logging functions]
		/// <summary>
		/// Keeps only the text after the last dot, so "ModuleLibrary.NameTranslator" becomes
		/// "&lt;NameTranslator&gt; ".
		/// </summary>
		string AddBaseClassNameToMsg(string baseClassName, string message)
		{
			string[] nameParts = baseClassName.Split('.');
			return "<" + nameParts[nameParts.Length - 1] + "> " + message;
		}

		void LogMessage(ScriptLogger.MsgSeverity severity, string message)
		{
			m_log.LogMessage(severity, AddBaseClassNameToMsg(ToString(), message));
		}

		void LogEndScript(string message)
		{
			m_log.LogEndScriptError(AddBaseClassNameToMsg(ToString(), message));
		}
		#endregion
		#endregion

		#region [Public methods]
		/// <summary>
		/// Scans the ordered section list. The catch also handles a null m_section.
		/// </summary>
		public bool TestDeviceName(string devName)
		{
			try
			{
				foreach(ParsedSection section in m_section.SectionList)
				{
					if(section.SectionName == devName)
					{
						return true;
					}
				}
			}
			catch (Exception e)
			{
				LogEndScript("TestDeviceName(): " + e.Message);
			}

			return false;
		}

		/// <summary>
		/// Checks the device first, so an unknown device returns false before the dictionary lookup
		/// could throw.
		/// </summary>
		public bool TestDeviceChannelName(string devName, string chanName)
		{
			if (!TestDeviceName(devName))
			{
				return false;
			}

			try
			{
				foreach (ParsedElement element in m_section.SectionDict[devName].ElementList)
				{
					if (element.ElementName == chanName)
					{
						return true;
					}
				}
			}
			catch (Exception e)
			{
				LogEndScript("TestDeviceChannelName(): " + e.Message);
			}

			return false;
		}

		public int GetModulesCount()
		{
			return m_modulesCount;
		}

		/// <summary>
		/// Names come back in file order, because they are read from SectionList.
		/// </summary>
		public string[] GetDeviceNames()
		{
			List<string> ListOfNames = new List<string>();
			try
			{
				foreach (ParsedSection section in m_section.SectionList)
				{
					ListOfNames.Add(section.SectionName);
				}
			}
			catch (Exception e)
			{
				LogEndScript("GetDeviceNames(): " + e.Message);
			}

			return ListOfNames.ToArray();
		}

		public string[] GetDeviceChannelNames(string devName)
		{
			List<string> ListOfChannelNames = new List<string>();
			try
			{
				foreach (ParsedElement element in m_section.SectionDict[devName].ElementList)
				{
					ListOfChannelNames.Add(element.ElementName);
				}
			}
			catch (Exception e)
			{
				LogEndScript("GetDeviceChannelNames(): " + e.Message);
			}

			return ListOfChannelNames.ToArray();
		}

		/// <summary>
		/// Throws KeyNotFoundException for an unknown pair; calling TestDeviceChannelName first
		/// avoids that.
		/// </summary>
		public byte GetDeviceChannelModuleAddr(string devName, string chanName)
		{
			return m_moduleAddr[devName + CONNECTION_CHAR + chanName];
		}

		public byte GetDeviceChannelAddr(string devName, string chanName)
		{
			return m_channelAddr[devName + CONNECTION_CHAR + chanName];
		}

		public string GetDeviceChannelConfigStr(string devName, string chanName)
		{
			return m_configStr[devName + CONNECTION_CHAR + chanName];
		}
		#endregion
	}
}
