using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ModuleLogger;

namespace ModuleLibrary
{
    /// <summary>
    /// Module_UserInterface class provides communication with user interface driver module.
    /// </summary>
    public sealed class Module_UserInterface : AbstractModule
    {
        /////////////////////////// CLASS CONSTANTS ////////////////////////////

        private static readonly string MODULE_FAMILYNAME    = "userInterface";
        /// <summary>
        /// The module family is only found at this fixed baud rate.
        /// </summary>
        private static readonly int MODULE_BAUDRATE = 19200;
        private static readonly byte MODULE_CHANNELCOUNT = 6;
        /// <summary>
        /// Maximum of rotations count.
        /// </summary>
        private static readonly int RING_MAX_COUNT = 9999;
        /// <summary>
        /// Button hold duration is equal to 99999 miliseconds.
        /// </summary>
        private static readonly int HOLD_BUTTON_DURATION = 99999;
        /// <summary>
        /// Maximum of button duration.
        /// </summary>
        private static readonly int BUTTON_PRESS_MAX_DURATION = 99998;
        /// <summary>
        /// Button abort duration.
        /// </summary>
        private static readonly int ABORT_BUTTON_DURATION = 0;

        /// <summary>
        /// Enum of direction to which is the ring rotated.
        /// </summary>
        public enum Direction : byte
        {
            /// <summary>
            /// Rotation to right direction.
            /// </summary>
            RIGHT = 0,
            /// <summary>
            /// Rotation to left direction.
            /// </summary>
            LEFT = 1,
            /// <summary>
            /// Count of directions.
            /// </summary>
            DIRECTIONS_COUNT = 2
        }

        /// <summary>
        /// Enum of ring rotation speed.
        /// </summary>
        public enum Speed : byte
        {
            /// <summary>
            /// Normal rotation speed.
            /// </summary>
            NORMAL = 0,
            /// <summary>
            /// Slow rotation speed.
            /// </summary>
            SLOW = 1,
            /// <summary>
            /// Fast rotation speed.
            /// </summary>
            FAST = 2,
            /// <summary>
            /// Count of speeds.
            /// </summary>
            SPEED_COUNT = 3
        }

        /// <summary>
        /// Reference to instance of class.
        /// </summary>
        private static Module_UserInterface instance = null;

        /// <summary>
        /// Constructor of class.
        /// </summary>
        /// <param name="mapFilename">Name of mapping file.</param>
        private Module_UserInterface(string mapFilename)
            : base(mapFilename, MODULE_FAMILYNAME, MODULE_CHANNELCOUNT, false, false)
        {
            // Any failure while counting or connecting is turned into an end-script error; the
            // object is still constructed and stored by Init.
            try
            {
                int modulesCount = m_nt.GetModulesCount();
                // The expected count comes from the mapping file; the boolean result is ignored
                // because a mismatch has already ended the script.
                ConnectModules(MODULE_FAMILYNAME, MODULE_BAUDRATE, modulesCount);

                LogMessage(ScriptLogger.MsgSeverity.PASS, 
                    "All modules connected. Module(s) count: " + modulesCount.ToString() + ".");
            }
            catch (Exception e)
            {
                LogEndScriptError(e.Message);
            }
        }

        /// <summary>
        /// Builds a ring command ":UO" + direction letter + speed letter + 4-digit count + CRLF,
        /// e.g. LEFT, FAST, 25 gives ":UOLF0025\r\n". Count must be 0..9999 to stay four digits;
        /// enum values outside the switch cases add no letter.
        /// </summary>
        private byte[] CreateCommandPacket(Direction dir, Speed speed, int Count)
        {
            StringBuilder command = new StringBuilder(":UO");

            switch (dir)
            {
                case Direction.LEFT:
                    command.Append("L");
                    break;
                case Direction.RIGHT:
                    command.Append("R");
                    break;
            }

            switch (speed)
            {
                case Speed.NORMAL:
                    command.Append("N");
                    break;
                case Speed.SLOW:
                    command.Append("S");
                    break;
                case Speed.FAST:
                    command.Append("F");
                    break;
            }
            
            // zero prepending
            if (Count < 1000) command.Append("0");
            // Each comparison adds one zero, so counts below 10 get three zeros, giving a fixed
            // width of four digits.
            if (Count < 100) command.Append("0");
            if (Count < 10) command.Append("0");

            command.Append(Count);
            command.Append("\r\n");

            return Encoding.ASCII.GetBytes(command.ToString());
        }

        /// <summary>
        /// Builds a button command ":UT" + five flags (one per channel 1..5) + 5-digit duration +
        /// CRLF. Channels 1 and 3 with 500 ms give ":UT1010000500\r\n". Other channel numbers are
        /// ignored, and a repeated channel just sets the same flag again.
        /// </summary>
        private byte[] CreateCommandPacket(byte[] channels, int duration)
        {
            StringBuilder command = new StringBuilder(":UT");

            command.Append("00000");

            foreach (byte chan in channels)
            {
                switch (chan)
                {
                    case 1:
                        // Index 3 is the first flag after ":UT"; Replace limited to one character
                        // flips only that position.
                        command.Replace('0', '1', 3, 1);
                        break;
                    case 2:
                        command.Replace('0', '1', 4, 1);
                        break;
                    case 3:
                        command.Replace('0', '1', 5, 1);
                        break;
                    case 4:
                        command.Replace('0', '1', 6, 1);
                        break;
                    case 5:
                        command.Replace('0', '1', 7, 1);
                        break;
                    default: continue;
                }
            }

            // Duration must be 0..99999 to fit five digits; 99999 is the hold value and 0
            // releases.
            if (duration < 10000) command.Append("0");
            if (duration < 1000) command.Append("0");
            if (duration < 100) command.Append("0");
            if (duration < 10) command.Append("0");

            command.Append(duration);
            command.Append("\r\n");
            
            return Encoding.ASCII.GetBytes(command.ToString());
        }

        private void HandleButtons(string devName, string buttonsNames, int duration)
        {
            // Arrays are sized by module count, which assumes the buttons map to no more distinct
            // modules than the mapping file declares.
            int maxMods = m_nt.GetModulesCount();

            // Duplicates and buttons sharing the same module and pin are dropped first, so each
            // physical pin is addressed once.
            string[] buttons = RemoveRedundantButtons(devName, SplitButtons(buttonsNames));
            // Empty or separator-only input sends nothing, yet the callers still log the action as
            // done.
            if (buttons.Length == 0)
            {
                return;
            }

            // Index i in command and channels matches modules[i], in order of first appearance,
            // not the module address.
            List<byte>[] command = new List<byte>[maxMods];
            List<byte>[] channels = new List<byte>[maxMods];
            List<byte> modules = new List<byte>();

            byte mod, chan;
            for (int i = 0; i < buttons.Length; i++)
            {
                mod = m_nt.GetDeviceChannelModuleAddr(devName, buttons[i]);
                chan = m_nt.GetDeviceChannelAddr(devName, buttons[i]);

                if (!modules.Contains(mod)) modules.Add(mod); // one modules can have multiple channels
                if (channels[modules.IndexOf(mod)] == null) channels[modules.IndexOf(mod)] = new List<byte>(); //make sure subarray has been already created
                channels[modules.IndexOf(mod)].Add( chan );
            }

            // One packet per module carries all its channels, so buttons on the same module are
            // pressed together.
            for (int i = 0; i < modules.Count; i++)
            {
                if (command[i] == null) command[i] = new List<byte>(); //make sure subarray has been already created
                command[i].AddRange( CreateCommandPacket( channels[i].ToArray(), duration) ); // for each module, create command
            }

            // Packets go out only after all are built, so an address lookup failure leaves nothing
            // half sent; modules are still sent one after another.
            for (int i = 0; i < modules.Count; i++)
            {
                SendData( modules[i], command[i].ToArray() ); // for each module, send command
            }
        }

        private string[] SplitButtons(string buttonsNames)
        { // split string to list of buttons names
            // Commas, spaces and semicolons all separate names, so a button name cannot contain
            // any of them.
            string[] buttons = buttonsNames.Split(new Char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < buttons.Length; i++)
            {
                buttons[i] = buttons[i].Trim();
            }
            return buttons;
        }

        /// <summary>
        /// Keeps the first name for each module and pin pair and keeps input order. Lookups happen
        /// for every name, so an unknown name fails here before anything is sent.
        /// </summary>
        private string[] RemoveRedundantButtons(string devName, string[] buttons) // remove duplicities and buttons which are on one port and have same pin
        {
            List<string> allChannels = new List<string>();
            List<string> addrs = new List<string>(); // list of "module#pin" configurations
            byte module, pin;

            foreach (string channel in buttons)
            {
                module = m_nt.GetDeviceChannelModuleAddr(devName, channel);
                pin = m_nt.GetDeviceChannelAddr(devName, channel);

                // The key joins module and pin with the connector, e.g. module 2 pin 3 becomes "2"
                // + connector + "3".
                if (!allChannels.Contains( channel ) && // if channel is not duplicite
                    !addrs.Contains( module + NameTranslator.CONNECTION_CHAR + pin ) ) // if port and pin is not duplicite, we need only one channel (button light) for one port and corresponding pin
                {
                    allChannels.Add( channel );
                    addrs.Add(module + NameTranslator.CONNECTION_CHAR + pin);
                    continue;
                }
            }

            return allChannels.ToArray();
        }

        /// <summary>
        /// Method rotates the ring and it is not waiting until rotation has been done - it returns immediately.
        /// Rotation takes some time. User is supposed to wait on own.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="chanName">Channel name.</param>
        /// <param name="direction">Direction of rotation to right or left.</param>
        /// <param name="speed">Speed of rotation.</param>
        /// <param name="count">Count of rotations (9999 maximum).</param>
        public void RotateRing(string devName, string chanName, Direction direction, Speed speed, int count)
        {
            try
            {
                // Zero is allowed and is what AbortRing sends to stop rotation.
                if (count > RING_MAX_COUNT || count < 0)
                {
                    throw new Exception("RotateRing: parameter 'count' out of range. Allowed range: 0 - " 
                        + RING_MAX_COUNT + ". Value: " + count + ".");
                }

                LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Ring rotation is requested on channel '" + chanName + "'.");
                // Only the module address is taken from the channel; the packet carries no
                // channel, so the ring is addressed per module.
                SendData(m_nt.GetDeviceChannelModuleAddr(devName, chanName), CreateCommandPacket(direction, speed, count));
                LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Ring rotation was sent on channel '" + chanName + "', " 
                    + "direction " + direction.ToString() + ", speed " + speed.ToString() + ", count " + count + ".");
            }
            catch (Exception e)
            {
                LogEndScriptError(devName, chanName, e.Message);
                // endscript error shouldn't be caused by ScriptRunner but by test script.
                // So that's the reason why it is called here.
            }
        }

        /// <summary>
        /// Method aborts ring rotation.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="chanName">Channel name.</param>
        public void AbortRing(string devName, string chanName)
        {
            LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Ring rotation is requested to be aborted on channel '" + chanName + ".");
            // A count of zero with any direction and speed stops the ring; this call has no range
            // check or catch, so errors propagate to the script.
            SendData(m_nt.GetDeviceChannelModuleAddr(devName, chanName), CreateCommandPacket(Direction.RIGHT, Speed.NORMAL, 0));
            LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Ring rotation was aborted on channel '" + chanName + ".");
        }

        /// <summary>
        /// Method presses one or more buttons during entered duration and then releases them. 
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="buttonsNames">One or more button names separated by comma.</param>
        /// <param name="duration">Button press duration. Maximum duration is 99998 miliseconds.</param>
        public void PressButtons(string devName, string buttonsNames, int duration)
        {
            try
            {
                // The upper limit is one below the hold value, so a press can never be taken as a
                // hold.
                if (duration < 0 || duration > BUTTON_PRESS_MAX_DURATION)
                {
                    throw new Exception("PressButtons: parameter 'duration' out of range. Allowed range: 0 - " 
                        + BUTTON_PRESS_MAX_DURATION + " ms. Value: " + duration + " ms.");
                }

                LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Buttons '" + buttonsNames + "' are requested to be pressed on device.");
                HandleButtons(devName, buttonsNames, duration);
                LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Buttons '" + buttonsNames + "' were pressed on device, duration " + duration + "ms.");
            }
            catch (Exception e)
            {
                LogEndScriptError(devName, e.Message);
                // endscript error shouldn't be caused by ScriptRunner but by test script.
                // So that's the reason why it is called here.
            }
        }

        /// <summary>
        /// Method holds one or more buttons and leaves them pressed. Holding duration is 99999 miliseconds.
        /// If button holding is used for user interface reassembly on touch display it is needed to abort pressed buttons.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="buttonsNames">One or more button names separated by comma.</param>
        public void HoldButtons(string devName, string buttonsNames)
        {
            LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Buttons '" + buttonsNames + "' are requested to be held on device.");
            // 99999 ms is the hold marker; the buttons stay pressed until AbortButtons sends
            // duration 0.
            HandleButtons(devName, buttonsNames, HOLD_BUTTON_DURATION);
            LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Buttons '" + buttonsNames + "' are held on device.");
        }

        /// <summary>
        /// Method releases pressed buttons.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="buttonsNames">One or more button names separated by comma.</param>
        public void AbortButtons(string devName, string buttonsNames)
        {
            LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Buttons '" + buttonsNames + "' are requested to be aborted on device.");
            // Duration 0 releases the named buttons; only the listed buttons get flags, other pins
            // on the same module receive 0.
            HandleButtons(devName, buttonsNames, ABORT_BUTTON_DURATION);
            LogMessage(ScriptLogger.MsgSeverity.INFO, devName, "Buttons '" + buttonsNames + "' were aborted on device.");
        }

        /// <summary>
        /// Method is used for creating instance.
        /// </summary>
        /// <param name="mapFilename">Name of mapping file.</param>
        public static void Init(string mapFilename)
        {
            // Calling Init again replaces the instance without closing the previous ports.
            instance = new Module_UserInterface(mapFilename);
        }

        /// <summary>
        /// Method is used for deinitialization fo class.
        /// </summary>
        public static void Deinit()
        {
            // Safe to call repeatedly; after it, Instance reports an end-script error until Init
            // is called again.
            if (instance != null)
            {
                instance.DisconnectModules(); // close ports
                instance = null; // release handler
            }
        }

        /// <summary>
        /// Returns an instance of module and throws exception if instance wasn't created before.
        /// </summary>
        public static Module_UserInterface Instance
        {
            get
            {
                if (instance == null)
                {
                    // The null instance is still returned after logging, so callers continuing
                    // past this get a NullReferenceException.
                    m_log.LogEndScriptError("Module_UserInterface has not been initialized yet!");
                }

                return instance;
            }
        }

        /// <summary>
        /// Property is for state availability testing. State is property which can't throw exception.
        /// </summary>
        public static bool State { get { return instance != null; } }
    }
}
