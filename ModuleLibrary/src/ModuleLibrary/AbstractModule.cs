using System;
using System.Linq;
using System.Diagnostics;
using MMLayer;
using System.Threading;
using System.Globalization;
using ModuleLogger;

namespace ModuleLibrary
{
    /// <summary>
    /// AbstractModule is abstract class which represent semantic module in real (light) module system.
    /// It is abstract because it is parent class for each another real semantic module.
    /// </summary>
    public abstract class AbstractModule
    {
        /// <summary>
        /// Delegate type for async sending result delegate.
        /// </summary>
        /// <param name="index">Index of module to which is result related.</param>
        /// <param name="res">Result whether data was asynchronously sent from MM layer to module successfully.</param>
        public delegate void AsyncSendResultDelegate(byte index, bool res);

        /// <summary>
        /// Delegate type for  message received delegate.
        /// </summary>
        /// <param name="index">Index of module from which comes message.</param>
        /// <param name="msg">Data received from module connected to port.</param>
        public delegate void MessageReceivedDelegate(byte index, byte[] msg);

        /// <summary>
        /// Reference to MML (ModuleManagementLayer);
        /// </summary>
        private MMLayer.ModuleManagementLayer MMLInstance;

        /// <summary>
        /// Reference to NameTranslator object. This translator can translate device and channed names in name.
        /// </summary>
        protected NameTranslator m_nt;

        /// <summary>
        /// Event for data receiving.
        /// </summary>
        protected event MessageReceivedDelegate DataReceived;

        /// <summary>
        /// Event which uninform about successful sending of data to module.
        /// </summary>
        protected event AsyncSendResultDelegate AsyncSendResult;

        /// <summary>
        /// ScriptLogger instance.
        /// </summary>
        protected static ScriptLogger m_log = ScriptLogger.Instance;

        /// <summary>
        /// Constructor of AbstractModule.
        /// </summary>
        /// <param name="filename">File name of name mapping file.</param>
        /// <param name="sectionName">Family (section) name in name mapping file.</param>
        public AbstractModule(string filename, string sectionName, byte channelCount, bool multipleChannelDefinition, bool channelConfigRequired)
        {
            // The clone is needed because CurrentCulture may be read-only; forcing "." as decimal
            // separator makes number formatting independent of the machine's regional settings,
            // and it affects only the constructing thread.
            CultureInfo ci = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            ci.NumberFormat.NumberDecimalSeparator = ".";
            Thread.CurrentThread.CurrentCulture = ci;
            // Raises the whole process priority, not just this module; every module instance does
            // this again.
            Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;

            System.IO.FileInfo fI = new System.IO.FileInfo(filename);
            // The mapping file is resolved against the current working directory, so a relative
            // name depends on where the script runs from.
            if (System.IO.File.Exists( fI.FullName ) )
            {
                m_nt = new NameTranslator(fI.FullName, sectionName, channelCount, multipleChannelDefinition, channelConfigRequired);
            }
            else
            {
                throw (new System.IO.FileNotFoundException("Config mapping file '" + filename + "' doesn't exists!"));
            }

            // Each module instance owns its own management layer, so its ports and events are not
            // shared with other module classes.
            MMLInstance = new MMLayer.ModuleManagementLayer();

            // register to MML events
            MMLInstance.AsyncSendResult += new MMLayer.ModuleManagementLayer.AsyncSendResultDelegate(this.AsyncSendResultHandler);
            // Received data is forwarded to DataReceived; if no derived class subscribes, the
            // forwarding handler invokes a null event.
            MMLInstance.MessageReceived += new MMLayer.ModuleManagementLayer.MessageReceivedDelegate(this.MessageReceivedHandler);
            // The default handler ends the script on any disconnect; RegisterDisconnectionHandler
            // swaps it out.
            MMLInstance.ModuleDisconnected += new MMLayer.ModuleManagementLayer.ModuleDisconnectedDelegate(this.ModuleDisconnectedDefaultHandler); // Handler can be changed in higher class

        }

        /// <summary>
        /// Method looks for all modules on all USB ports. Description is more detailed in MML documentation, ModuleManagementLayer
        /// FindModule() method.
        /// </summary>
        /// <param name="expectedModuleCount">Module count defined in mapping file.</param>
        /// <returns>True if found count is expected count.</returns>
        protected bool ConnectModules(string modFamily, int baudrate, int expectedModuleCount)
        {
            // A count mismatch is logged as an end-script error and returns false, but found
            // modules are still activated below.
            bool res = true;
            LogMessage(ScriptLogger.MsgSeverity.INFO, "Looking for modules with familyname: " + modFamily + " and baudrate: " + baudrate 
                + ". Expected count: " + expectedModuleCount + ".");

            // The return value is the number of modules answering the family name at this baud
            // rate across all ports.
            int foundModCnt = MMLInstance.FindModule(modFamily, baudrate);
            if (foundModCnt != expectedModuleCount)
            {
                LogEndScriptError("Number of modules found not equal to expected count. Found: " 
                    + foundModCnt.ToString() + ", expected: " + expectedModuleCount.ToString() + ".");
                res = false;
            }

            LogMessage(ScriptLogger.MsgSeverity.INFO, foundModCnt + " modules found.");
            // Activation runs even when the count differs, so a partial set of modules is still
            // usable if the script continues.
            MMLInstance.ActivateFoundModules();            

            return res;
        }

        /// <summary>
        /// Method closes ports.
        /// </summary>
        protected void DisconnectModules()
        {
            MMLInstance.ClosePorts();
        }

        /// <summary>
        /// Event handler for received data
        /// </summary>
        ///  <param name="feedbackIndex">Module index</param>
        /// <param name="message">Received data</param>
        private void MessageReceivedHandler(byte feedbackIndex, byte[] message)
        {
            // Raising an event with no subscribers throws NullReferenceException on the management
            // layer's callback thread.
            DataReceived(feedbackIndex, message);
        }

        /// <summary>
        /// Event handler for data which was asynchronously sent to module. The data hasn't been lost.
        /// </summary>
        /// <param name="feedbackIndex">Module index</param>
        private void AsyncSendResultHandler(byte feedbackIndex, bool result)
        {
            // Same as above: AsyncSendResult has no null check, so a derived class that sends
            // asynchronously must subscribe to it.
            AsyncSendResult(feedbackIndex, result);
        }

        /// <summary>
        /// Default event handler for disconnection of module.
        /// </summary>
        /// <param name="feedbackIndex">Module index</param>
        private void ModuleDisconnectedDefaultHandler(byte feedbackIndex)
        {
            LogEndScriptError("ModuleDisconnectedDefaultHandler(): Module " + feedbackIndex.ToString()
                + " disconnected, ending script.");
        }

        /// <summary>
        /// Method is used for registration of handler which should be used when module disconnected.
        /// </summary>
        /// <param name="disconnectionHandlerDelegate">Method implementing delegate ModuleManagementLayer.ModuleDisconnectedDelegate.</param>
        public void RegisterDisconnectionHandler(MMLayer.ModuleManagementLayer.ModuleDisconnectedDelegate disconnectionHandlerDelegate)
        {
            // Remove previously registered handler
            MMLInstance.ModuleDisconnected -= new MMLayer.ModuleManagementLayer.ModuleDisconnectedDelegate(this.ModuleDisconnectedDefaultHandler);
            // Removal only succeeds once, since a delegate to the same method compares equal; a
            // second call leaves both earlier custom handlers attached and adds another.
            MMLInstance.ModuleDisconnected += disconnectionHandlerDelegate; // Register new delegate
        }

        /// <summary>
        /// Returns reference to NameTranslator.
        /// </summary>
        public NameTranslator NameTranslator { get { return m_nt; } }

        /// <summary>
        /// Method performs synchronous send of data to module.
        /// </summary>
        /// <param name="moduleAddress">Module address.</param>
        /// <param name="msg">Data.</param>
        protected void SendData(byte moduleAddress, byte[] msg)
        {
            // Synchronous send; any failure reported by the management layer surfaces to the
            // caller, which for public script methods means an end-script error.
            MMLInstance.SendMessage(moduleAddress, msg);
        }

        /// <summary>
        /// Method performs asynchronous send of data to module.
        /// </summary>
        /// <param name="moduleAddress"></param>
        /// <param name="msg"></param>
        protected void SendDataAsynchronously(byte moduleAddress, byte[] msg)
        {
            MMLInstance.SendMessageAsynchronously(moduleAddress, msg);
        }

        /// <summary>
        /// Method logs message which has been processed or result of some task.
        /// </summary>
        /// <param name="severity">Message severity.</param>
        /// <param name="message">Log message.</param>
        public void LogMessage(ScriptLogger.MsgSeverity severity, String message)
        {
            // All log lines get a "<ClassName>" prefix so entries from different modules can be
            // told apart.
            m_log.LogMessage(severity, AddBaseClassNameToMsg(message));
        }

        /// <summary>
        /// Method logs error which is supposed to be caused by script. After logging of error,
        /// the script is closed.
        /// </summary>
        /// <param name="message">Error message.</param>
        public void LogEndScriptError(string message)
        {
            // Logging an end-script error is what terminates the script; callers treat this as the
            // failure path rather than rethrowing.
            m_log.LogEndScriptError(AddBaseClassNameToMsg(message));
        }

        /// <summary>
        /// Method logs message which has been processed or result of some task. Method is enlarged by information for identification of device.
        /// </summary>
        /// <param name="severity">Message severity.</param>
        /// <param name="devName">Device name.</param>
        /// <param name="message">Log message.</param>
        public void LogMessage(ScriptLogger.MsgSeverity severity, String devName, System.String message)
        {
            m_log.LogMessage(severity, AddBaseClassNameToMsg(devName, message));
        }

        /// <summary>
        /// Method logs error which is supposed to be caused by script. After logging of error,
        /// the script is closed. Method is enlarged by information for identification of device.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="message">Error message.</param>
        public void LogEndScriptError(System.String devName, System.String message)
        {
            m_log.LogEndScriptError(AddBaseClassNameToMsg(devName, message));
        }

        /// <summary>
        /// Method logs message which has been processed or result of some task. Method is enlarged by information for identification of device and its channel.
        /// </summary>
        /// <param name="severity">Message severity.</param>
        /// <param name="devName">Device name.</param>
        /// <param name="chanName">Channel name.</param>
        /// <param name="message">Log message.</param>
        public void LogMessage(ScriptLogger.MsgSeverity severity, System.String devName, System.String chanName, System.String message)
        {
            m_log.LogMessage(severity, AddBaseClassNameToMsg(devName,chanName, message));
        }

        /// <summary>
        /// Method logs error which is supposed to be caused by script. After logging of error,
        /// the script is closed. Method is enlarged by information for identification of device and its channel.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="chanName">Channel name.</param>
        /// <param name="message">Error message.</param>
        public void LogEndScriptError(System.String devName, System.String chanName, System.String message)
        {
            m_log.LogEndScriptError(AddBaseClassNameToMsg(devName, chanName, message));
        }

        /// <summary>
        /// Add name of class - main part of namespace to message.
        /// </summary>
        /// <param name="message">Message.</param>
        /// <returns>Extended message.</returns>
        private string AddBaseClassNameToMsg(string message) // remove hardcoded module library name from log
        {
            // base.ToString() on object returns the full type name of the runtime class, e.g.
            // "ModuleLibrary.Module_UserInterface", so the last segment after splitting is
            // "Module_UserInterface".
            string fullName = base.ToString();
            string[] names = fullName.Split('.');
            return "<" + names[names.Length - 1] + "> " + message;
        }

        /// <summary>
        /// Add name of class - main part of namespace and device name to message.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="message">Message.</param>
        /// <returns>Extended message.</returns>
        private string AddBaseClassNameToMsg(string devName, string message) // remove hardcoded module library name from log
        {
            string fullName = base.ToString();
            string[] names = fullName.Split('.');
            // Example: devName "Panel" gives "<Module_UserInterface[Panel]> message".
            return "<" + names[names.Length - 1] + "[" + devName + "]> " + message;
        }

        /// <summary>
        /// Add name of class - main part of namespace, device name and channel name to message.
        /// </summary>
        /// <param name="devName">Device name.</param>
        /// <param name="chanName">Channel name.</param>
        /// <param name="message">Message.</param>
        /// <returns>Extended message.</returns>
        private string AddBaseClassNameToMsg(string devName, string chanName, string message) // remove hardcoded module library name from log
        {
            string fullName = base.ToString();
            string[] names = fullName.Split('.');
            // The device and channel are joined with the same connector the name translator uses,
            // so logged names match the mapping file notation.
            return "<" + names[names.Length - 1] + "[" + devName + NameTranslator.CONNECTION_CHAR + chanName + "]> " + message;
        }
    }
}
