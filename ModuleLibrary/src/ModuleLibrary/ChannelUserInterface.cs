/*
 * Binds one device name to one channel name so that script code can act on a single channel. Every
 * action forwards to a DeviceUserInterface, passing the stored channel name. Both constructors
 * check the pair against the mapping through NameTranslator and report a missing pair with
 * LogEndScriptError, then build the object anyway.
 */
namespace ModuleLibrary
{
	public class ChannelUserInterface
	{
		DeviceUserInterface m_dev;
		string m_chanName;

		public ChannelUserInterface(string devName, string chanName)
		{
			if (!Module_UserInterface.Instance.NameTranslator.TestDeviceChannelName(devName, chanName))
			{
				Module_UserInterface.Instance.LogEndScriptError("Device '" + devName + "' with channel '" + chanName + "' doesn't exist in mapping file!");
			}

			// The DeviceUserInterface constructor runs its own device-name check on top of the
			// pair check above.
			m_dev = new DeviceUserInterface(devName);
			m_chanName = chanName;
		}

		public ChannelUserInterface(ref DeviceUserInterface device, string chanName)
		{
            if (!Module_UserInterface.Instance.NameTranslator.TestDeviceChannelName(device.GetName(), chanName))
            {
                Module_UserInterface.Instance.LogEndScriptError("Device '" + device.GetName() + "' with channel '" + chanName + "' doesn't exist in mapping file!");
            }

            // Shares the caller's device object instead of creating a new one.
            m_dev = device;
            m_chanName = chanName;
        }

        public string GetDeviceName()
        {
            return m_dev.GetName();
        }

        public string GetChannelName()
        {
            return m_chanName;
        }

        public void PressButton(int duration)
        {
            m_dev.PressButtons(m_chanName, duration);
        }

        public void HoldButton()
        {
            m_dev.HoldButtons(m_chanName);
        }

        public void AbortButton()
        {
            m_dev.AbortButtons(m_chanName);
        }

        public void RotateRing(Module_UserInterface.Direction direction, Module_UserInterface.Speed speed, int count)
        {
            m_dev.RotateRing(m_chanName, direction, speed, count);
        }

        public void AbortRing()
        {
            m_dev.AbortRing(m_chanName);
        }
	}
}
