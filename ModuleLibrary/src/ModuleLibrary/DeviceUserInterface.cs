/*
 * Holds one device name and forwards each button and ring action to the Module_UserInterface
 * singleton with that name. The button methods pass the button names string through unchanged, and
 * the ring methods add a channel name.
 */
namespace ModuleLibrary
{
	public sealed class DeviceUserInterface
	{
		string m_devName;
		Module_UserInterface m_mod = Module_UserInterface.Instance;

		public DeviceUserInterface(string devName)
		{
			// An unknown name is reported through LogEndScriptError, and the object is built
			// anyway.
			if (!m_mod.NameTranslator.TestDeviceName(devName))
			{
				m_mod.LogEndScriptError("Device '" + devName + "' doesn't exist in mapping file!");
			}

			m_devName = devName;
		}

		public string GetName()
		{
			return m_devName;
		}

		public void PressButtons(string buttonsNames, int duration)
		{
			m_mod.PressButtons(m_devName, buttonsNames, duration);
		}

		public void HoldButtons(string buttonsNames)
		{
			m_mod.HoldButtons(m_devName, buttonsNames);
		}

		public void AbortButtons(string buttonsNames)
		{
			m_mod.AbortButtons(m_devName, buttonsNames);
		}

		public void RotateRing(string chanName, Module_UserInterface.Direction direction, Module_UserInterface.Speed speed, int count)
		{
			m_mod.RotateRing(m_devName, chanName, direction, speed, count);
		}

		public void AbortRing(string chanName)
		{
			m_mod.AbortRing(m_devName, chanName);
		}
	}
}
