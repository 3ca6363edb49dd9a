/*
 * Finds modules of one named family on the machine's serial ports, keeps one
 * GuardedSerialConnection per found module and exchanges framed messages with them. FindModule
 * lists the ports, probes each unnamed port on its own thread with a name query, waits for every
 * probe to end, and checks that the names found run without gaps from the family name plus 0
 * upward. Connections held by port index are then re-indexed by the digit that ends each module
 * name, and serialToModuleMapTable maps a port index back to that module number when events are
 * raised. Outgoing data gets a two-byte heading of type and reserved byte, and incoming DATA
 * frames lose it before MessageReceived is raised. Scan results are kept in named thread data
 * slots, so later FindModule calls on the same thread reuse them.
 */
using System;
using GuardedSC;
using System.Collections.Generic;
using ModuleLogger;
using System.Threading;
using System.Reflection;
using System.Text;
using System.Timers;

namespace MMLayer
{
    // message types
    internal enum MessageTypeByte
    {
        /// <summary>
        /// The value is the first byte of every frame; DATA frames carry a payload after the
        /// heading, MODULE_NAME carries the name, and the others are sent as a bare two-byte
        /// heading.
        /// </summary>
        DATA = 0, NOP = 1, MODULE_NAME_QUERY = 2, MODULE_NAME = 3, ACTIVATE_MODULE = 4
    };

    //reserved bytes
    internal enum ReservedByte
    {
        /// <summary>
        /// Written into the second heading byte of each frame this class builds; received frames
        /// are not checked for it.
        /// </summary>
        NO_DATA = 0
    }

    /// <summary>
    /// FindModule must succeed before SendMessage, SendMessageAsynchronously or
    /// ActivateFoundModules are used, because those index gscInstArray by module number, and only a
    /// successful search sets that indexing up.
    /// </summary>
    public class ModuleManagementLayer
    {
        //Only struct for sharing data between threads as dataslot
        class t_SharedScanResultTable
        {
            /// <summary>
            /// Set from the list GuardedSerialConnection.GetSerialPortNames returned; every other
            /// array here that is indexed by port uses the same order and length.
            /// </summary>
            public string[] PortNameArray;  //index is the interface/port number
            /// <summary>
            /// Null at a port means no name has been obtained there yet; SearchModules probes only
            /// those ports, so a stored name is kept for later searches at other baud rates.
            /// </summary>
            public string[] ModuleNameArray;  //index is the interface/port number
            /// <summary>
            /// Baud rates already searched with this port list; FindModule uses it to avoid
            /// repeating a search that found none of the family.
            /// </summary>
            public List<int> BaudRateList = new List<int>();
        }

        //logger reference
        private static ScriptLogger m_scriptLogger = ScriptLogger.Instance;

        /// <summary>
        /// Constant switch for the Console traces; with false none of them run.
        /// </summary>
        private static bool debugMode = false;

        //frame specific constants
        private const int frameHeadingLength = 2;
        private const int minMessageLength = 2;
        private const byte moduleNumberingStartsFrom = 0;
        /// <summary>
        /// Passed to StartWatchdog of each module connection kept after a search; a watchdog
        /// timeout leads to ModDisconnected.
        /// </summary>
        private const int watchdogTime = 5000;
        /// <summary>
        /// Interval in milliseconds of the one-shot System.Timers.Timer that ends a name probe that
        /// got no answer.
        /// </summary>
        private const int nameAcquiringTimeout = 200;
        
        //variables to implement named threads for module searching
        private ManualResetEvent[] modScanFinishedEventArray;
        /// <summary>
        /// Working copy of the scan results: FillSharedScanResultTable loads it from the thread
        /// data slots and SaveSharedScanResultTable writes it back.
        /// </summary>
        private t_SharedScanResultTable sharedScanResultTable = new t_SharedScanResultTable();  //use it for all shared memory resources
        /// <summary>
        /// Set at the start of each FindModule call and read by the helpers and probe threads;
        /// FindModule holds findModuleLock for the whole call, so two calls do not mix their
        /// values.
        /// </summary>
        private string searchedModuleFamilyName;
        private int searchedBaudRate;
        
        /// <summary>
        /// Indexed by port while SearchModules runs, by module number after CreateGSCs or
        /// DismissNeedlessGSCs, and null after DismissAllGSCs.
        /// </summary>
        private GuardedSerialConnection[] gscInstArray; //index is the modulefamily number
        
        //NOP message is used to prevent port from throwing exception while no module is connected : this ensures a one-byte dummy frame
        //NOP functionality is also used to connect different frames in pipe-lined version
        private byte[] nopMessagePrefix = new byte[] { (byte)MessageTypeByte.NOP, (byte)ReservedByte.NO_DATA };  

        /// <summary>
        /// Maps a port index (the connection's fbIndex, passed as feedbackIndex to the handlers) to
        /// the module number from the name; a module named family plus "2" on port 5 sets entry 5
        /// to 2. Ports with no module keep 0.
        /// </summary>
        private byte[] serialToModuleMapTable;

        //helps to put a boundary in time between searching and collecting results
        private object findModuleLock = new object();

        //external event handler
        public delegate void MessageReceivedDelegate(byte index, byte[] msg);
        public delegate void AsyncSendResultDelegate(byte index, bool res);
        public delegate void ModuleDisconnectedDelegate(byte index);
        /// <summary>
        /// Each event is raised with the module number, not the port index; MessageReceived carries
        /// the payload with the two-byte heading removed.
        /// </summary>
        public event MessageReceivedDelegate MessageReceived;
        public event AsyncSendResultDelegate AsyncSendResult;
        public event ModuleDisconnectedDelegate ModuleDisconnected;

        #region helper functions

        /// <summary>
        /// Keeps only the text after the last dot, so "MMLayer.ModuleManagementLayer" gives
        /// "&lt;ModuleManagementLayer&gt; message"; a name with no dot is used whole.
        /// </summary>
        private string AddBaseClassNameToMsg(string baseClassName, string message)
        {
            string[] baseNameStripped = baseClassName.Split('.');
            return "<" + baseNameStripped[baseNameStripped.Length-1] + "> " + message;
        }   

        /// <summary>
        /// Counts every stored name beginning with the family name, so a name like family plus "X"
        /// counts here even though AreModulesSuccessive will reject it.
        /// </summary>
        private int CountModules()
        {
            int count=0;
            foreach (var modName in sharedScanResultTable.ModuleNameArray)
            {
                if ((null != modName) && (modName.StartsWith(searchedModuleFamilyName)))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Repeats the scan once per port so names are matched in rising order wherever they sit:
        /// for [family1, family0, null] and count 2, the first pass matches family0 at port 1, the
        /// second matches family1 at port 0, crossCheckCount reaches 2 and the result is true. With
        /// [family0, family2] only family0 matches and 1 != 2 gives false; a second family0 is
        /// never matched, which also gives false.
        /// </summary>
        private bool AreModulesSuccessive(int count)
        {
            int i = 0;
            int crossCheckCount=0;

            for (var pass = 0; pass < sharedScanResultTable.ModuleNameArray.Length; pass++)
            {
                for (var index = 0; index < sharedScanResultTable.ModuleNameArray.Length; index++)
                {
                    if ((null != sharedScanResultTable.ModuleNameArray[index]) && (sharedScanResultTable.ModuleNameArray[index].StartsWith(searchedModuleFamilyName)))
                    {
                        if ( sharedScanResultTable.ModuleNameArray[index] == searchedModuleFamilyName + "" + i)
                        {
                            i++;
                            crossCheckCount++;
                        }
                    }
                }
            }

            return (count == crossCheckCount);
        }

        /// <summary>
        /// Takes only the last character, so family plus "3" gives 3; Convert.ToByte throws
        /// FormatException when that character is not a digit.
        /// </summary>
        private byte ReadFamilyIndex(string modName)
        {
            var modNameStr = modName.ToCharArray(); //works only for module family index in range 0-9 (the structure can be changed to StartsWith)
            return Convert.ToByte(modNameStr[modNameStr.Length-1].ToString());

        }

        /// <summary>
        /// Used when this thread's stored names already include the family, so no probe ran: opens
        /// a new connection for each matching port at searchedBaudRate, stores it under its module
        /// number, records the port-to-module mapping and starts the watchdog. The array length is
        /// the module count, so AreModulesSuccessive must have passed first or a module number
        /// could fall outside it.
        /// </summary>
        private void CreateGSCs()
        {
            gscInstArray = new GuardedSerialConnection[CountModules()];
            serialToModuleMapTable = new byte[sharedScanResultTable.PortNameArray.Length];
          
            for (var index = 0; index < sharedScanResultTable.PortNameArray.Length; index++)
            {
                if ((null != sharedScanResultTable.ModuleNameArray[index]) && (sharedScanResultTable.ModuleNameArray[index].StartsWith(searchedModuleFamilyName)))
                {
                    byte modFamIndex = ReadFamilyIndex(sharedScanResultTable.ModuleNameArray[index]);

                    serialToModuleMapTable[index] = modFamIndex;

                    // The port index is given as fbIndex so the handlers can find the port again
                    // from feedbackIndex.
                    gscInstArray[modFamIndex] = new GuardedSerialConnection((byte)index, nopMessagePrefix);
                    
                    try
                    {
                        GuardedSerialConnection.ConnectionResultEnum cres = gscInstArray[modFamIndex].OpenPortConnection(sharedScanResultTable.PortNameArray[index], searchedBaudRate, GuardedSerialConnection.ParityEnum.NONE);
                        if (debugMode  )
                        {
                            Console.WriteLine("Opening port (CreateGSCs): " + sharedScanResultTable.PortNameArray[index] + "->" + cres);
                        }
                    }
                    catch (Exception e)
                    {
                        // Wrapping keeps the original exception as InnerException.
                        throw new Exception("OpenPortConnection fail in CreateGSCs()", e);
                    }

                    // Handlers are attached after the open and before the watchdog starts, so a
                    // watchdog timeout already reaches ModDisconnected.
                    gscInstArray[modFamIndex].FrameReceived += MsgReceived;
                    gscInstArray[modFamIndex].WatchdogTimeout += ModDisconnected;
                    gscInstArray[modFamIndex].ConnectionReset += ConnReset;
                    gscInstArray[modFamIndex].AsyncSendResult += AsyncSendRes;
                    gscInstArray[modFamIndex].StartWatchdog(watchdogTime);
                }
            }
        }

        /// <summary>
        /// Closes each connection whose port has a stored name; connections on unnamed ports were
        /// closed by their probe or never opened. Sets gscInstArray to null afterwards, which
        /// ClosePorts tests for.
        /// </summary>
        private void DismissAllGSCs()
        {
            for (var index = 0; index < gscInstArray.Length; index++)
            {
                if (gscInstArray[index] != null)
                {
                    byte portIndex = gscInstArray[index].fbIndex;
                    if (null != sharedScanResultTable.ModuleNameArray[portIndex])
                    {
                        if (debugMode)
                        {
                            Console.WriteLine("Closing " + (sharedScanResultTable.PortNameArray[portIndex]) + " ... (DismissAllGSCs())");
                        }
                        gscInstArray[index].ClosePortConnection();
                    }
                }
            }
            gscInstArray = null;
        }

        /// <summary>
        /// Runs after SearchModules while gscInstArray is still indexed by port: connections of
        /// this family move to a new array indexed by module number and get their handlers and
        /// watchdog, other named ports are closed, and entries with no name are left alone since
        /// their probe already closed them or could not open the port.
        /// </summary>
        private void DismissNeedlessGSCs()
        {
            serialToModuleMapTable = new byte[sharedScanResultTable.PortNameArray.Length];
            // Sized by CountModules, which relies on AreModulesSuccessive having passed so every
            // module number fits.
            GuardedSerialConnection[] newGSCArray = new GuardedSerialConnection[this.CountModules()];
            for (var index = 0; index < gscInstArray.Length; index++)
            {
                if (null != gscInstArray[index] && null != sharedScanResultTable.ModuleNameArray[index])
                {
                    if ((sharedScanResultTable.ModuleNameArray[index]).StartsWith(searchedModuleFamilyName))
                    {
                        byte modFamIndex = ReadFamilyIndex(sharedScanResultTable.ModuleNameArray[index]);

                        serialToModuleMapTable[index] = modFamIndex;

                        newGSCArray[modFamIndex] = gscInstArray[index];
                        // The probe's NameReceived handler was removed when the name arrived, so
                        // from here only MsgReceived sees incoming frames.
                        newGSCArray[modFamIndex].FrameReceived += MsgReceived;
                        newGSCArray[modFamIndex].WatchdogTimeout += ModDisconnected;
                        newGSCArray[modFamIndex].ConnectionReset += ConnReset;
                        newGSCArray[modFamIndex].AsyncSendResult += AsyncSendRes;
                        newGSCArray[modFamIndex].StartWatchdog(watchdogTime);
                    }
                    else
                    {
                        if (debugMode)
                        {
                            Console.WriteLine("Closing " + (sharedScanResultTable.PortNameArray[index]) + " ... (DismissNeedlessGSCs)");
                        }
                        gscInstArray[index].ClosePortConnection();
                    }
                }
            }
            gscInstArray = newGSCArray;
        }
        #endregion
        #region functions to search modules

        /// <summary>
        /// Probes every port that has no name yet, each on its own thread, and blocks until each
        /// port's event is set; ports already named get an event created set, so the wait passes
        /// them at once. The baud rate is recorded before probing so a later search at the same
        /// rate is not repeated.
        /// </summary>
        private void SearchModules() 
        {
            sharedScanResultTable.BaudRateList.Add(searchedBaudRate);

            int portCount = sharedScanResultTable.PortNameArray.Length;
            gscInstArray = new GuardedSerialConnection[portCount]; //index corresponds port number, different from module id
            modScanFinishedEventArray = new ManualResetEvent[portCount];

            for (Byte i = 0; i < portCount; i++)
            {
                //if module is not known for a port over the remaining modules
                if (null == sharedScanResultTable.ModuleNameArray[i])
                {
                    modScanFinishedEventArray[i] = new ManualResetEvent(false);
                    // The ModuleNameacquiring constructor runs here on the calling thread and
                    // places a new connection at gscInstArray[i] before the thread starts; GetName
                    // then runs on the new thread.
                    Thread nameAcqThread = new Thread(new ModuleNameacquiring(i, this).GetName);
                    nameAcqThread.Start();
                }
                else
                {
                    modScanFinishedEventArray[i] = new ManualResetEvent(true);
                }

            }
            // Waiting on one handle at a time amounts to waiting until all are set; a probe sets
            // its event when a name arrives, the timeout fires, the query is not acknowledged, or
            // the port cannot be opened.
            foreach (var ev in modScanFinishedEventArray)
            {
                WaitHandle[] waitHandleArr = new WaitHandle[] { ev };
                WaitHandle.WaitAny(waitHandleArr);
            }
            if (debugMode)
                Console.WriteLine("...Scanning finished");
        }
        #endregion

        //utility function
        private byte[] CreateDataFrame(byte[] msg)
        {
            // Payload {0x41, 0x42} becomes {DATA, NO_DATA, 0x41, 0x42}, four bytes in all.
            byte[] frame = new byte[frameHeadingLength + msg.Length];
            frame[0] = (byte)MessageTypeByte.DATA;
            frame[1] = (byte)ReservedByte.NO_DATA; //for flexibility
            msg.CopyTo(frame, frameHeadingLength);
            return frame;
        }

        //to help thread synchronization while searching in the shared area
        private void CreateEmptyDataslots(string[] portList)
        {
            // The three slot names must be free here, which FindModule ensures just before the
            // call, since AllocateNamedDataSlot throws for a name already allocated. Module names
            // start all null and the baud list empty, so the next FillSharedScanResultTable finds
            // no modules and a search runs.
            sharedScanResultTable.PortNameArray = portList;
            serialToModuleMapTable = new byte[portList.Length];
            Thread.SetData(Thread.AllocateNamedDataSlot("PortNameArray"), sharedScanResultTable.PortNameArray);
            Thread.SetData(Thread.AllocateNamedDataSlot("ModuleNameArray"), new string[portList.Length]);
            Thread.SetData(Thread.AllocateNamedDataSlot("BaudRateList"), new List<int>());
        }

        //to help thread synchronization while searching in the shared area
        private void FillSharedScanResultTable()
        {
            // Thread.GetData returns only the values stored for the calling thread, so results are
            // reused only when FindModule is called again on the same thread.
            sharedScanResultTable.PortNameArray = (string[])Thread.GetData(Thread.GetNamedDataSlot("PortNameArray"));
            sharedScanResultTable.ModuleNameArray = (string[])Thread.GetData(Thread.GetNamedDataSlot("ModuleNameArray"));
            sharedScanResultTable.BaudRateList = (List<int>)Thread.GetData(Thread.GetNamedDataSlot("BaudRateList"));
        }

        //to help thread synchronization while searching in the shared area
       private void SaveSharedScanResultTable()
        {
            // Each slot is freed and allocated again because AllocateNamedDataSlot throws for a
            // name still allocated; the objects stored are the table's own arrays and list.
            Thread.FreeNamedDataSlot("PortNameArray");
            Thread.FreeNamedDataSlot("ModuleNameArray");
            Thread.FreeNamedDataSlot("BaudRateList");
            Thread.SetData(Thread.AllocateNamedDataSlot("PortNameArray"), sharedScanResultTable.PortNameArray);
            Thread.SetData(Thread.AllocateNamedDataSlot("ModuleNameArray"), sharedScanResultTable.ModuleNameArray);
            Thread.SetData(Thread.AllocateNamedDataSlot("BaudRateList"), sharedScanResultTable.BaudRateList);
        }


        #region external interface
        #region query
        /// <summary>
        /// Returns the number of modules found and ready, 0 when no port or no module was found, or
        /// -1 when the names have a gap or a duplicate.
        /// </summary>
        public int FindModule(string moduleFamilyName, int baudRate)
        {
            lock (findModuleLock)
            {
                searchedModuleFamilyName = moduleFamilyName;
                searchedBaudRate = baudRate;

                int foundCount;
                // Null means this thread has no stored port list yet; GetNamedDataSlot allocates
                // the slot if needed, and the frees below undo that so CreateEmptyDataslots can
                // allocate the names again.
                if (Thread.GetData(Thread.GetNamedDataSlot("PortNameArray")) == null)
                {
                    Thread.FreeNamedDataSlot("PortNameArray");
                    Thread.FreeNamedDataSlot("ModuleNameArray");
                    Thread.FreeNamedDataSlot("BaudRateList");
                    string[] allPorts = GuardedSerialConnection.GetSerialPortNames();

                    if (allPorts.Length == 0)
                    {
                        LogEndScriptError("No serial ports found.");
                        return 0;
                    }

                    string msg = "Ports found: ";
                    for (int i = 0; i < allPorts.Length; i++)
                    {
                        msg += i + ":" + allPorts[i] + " ";
                    }
                    LogMessage(ScriptLogger.MsgSeverity.INFO, msg + ".");

                    CreateEmptyDataslots(allPorts);

                }
                FillSharedScanResultTable();
                foundCount = CountModules();

                // Stored names of this family mean an earlier search on this thread found them, so
                // connections are opened directly without probing.
                if (foundCount > 0 )
                {
                    if (AreModulesSuccessive(foundCount))
                    {
                        LogMessage(ScriptLogger.MsgSeverity.INFO, "Scanning finished: " + foundCount + " module(s) found.");
                        CreateGSCs();
                        return foundCount;
                    }
                    else
                    {
                        LogEndScriptError("Modules are not successive.");
                        return -1;
                    }
                }
                else
                {
                    // A search at this baud rate already ran and found none of this family, and
                    // stored names are not probed again.
                    if (sharedScanResultTable.BaudRateList.Contains(baudRate))
                    {
                        LogEndScriptError("No module found.");
                        return 0;
                    }
                    // Only ports still without a name are probed; the results are written back to
                    // the thread slots before counting again.
                    SearchModules();
                    SaveSharedScanResultTable();

                    foundCount = CountModules();
                    if (foundCount > 0 )
                    {
                        if (AreModulesSuccessive(foundCount))
                        {
                            LogMessage(ScriptLogger.MsgSeverity.INFO, foundCount + " module(s) found.");
                            DismissNeedlessGSCs();
                            return foundCount;
                        }
                        else
                        {
                            // Lists each named port as port:name so the log shows where the gap or
                            // duplicate is.
                            string modStr = "";
                            for (int i = 0; i < sharedScanResultTable.ModuleNameArray.Length; i++)
                            {
                                if ( null != sharedScanResultTable.ModuleNameArray[i])
                                modStr += " " + sharedScanResultTable.PortNameArray[i] + ":" + sharedScanResultTable.ModuleNameArray[i];
                            }
                            
                            LogEndScriptError("Modules are not successive. Modules found:" + modStr);
                            // All connections are closed and gscInstArray becomes null, so the
                            // send and activate methods cannot be used until FindModule succeeds.
                            DismissAllGSCs();
                            return -1;
                        }
                    }
                    else
                    {
                        LogEndScriptError("No module found.");
                        DismissAllGSCs();
                        return 0;                       
                    }   
                }
            }
        }
        #endregion


        #region data exchange
        /// <summary>
        /// moduleAddress is the module number from the name, used as the index into gscInstArray;
        /// on CONNECTION_LOST the connection's port index goes to ModDisconnected, which closes it
        /// and raises ModuleDisconnected with the module number.
        /// </summary>
        public void SendMessage(byte moduleAddress, byte[] msg)
        {
            GuardedSerialConnection.SendResultEnum res = gscInstArray[moduleAddress].SendFrame(CreateDataFrame(msg));
            if (debugMode)
            {
                Console.WriteLine(Encoding.ASCII.GetString(msg) + " address: " + moduleAddress + " : " + res);
                
            }
            if (GuardedSerialConnection.SendResultEnum.CONNECTION_LOST==res)
            {
                if (debugMode)
                {
                    Console.WriteLine("CONNECTION_LOST " + moduleAddress);
                }
                ModDisconnected(gscInstArray[moduleAddress].fbIndex);
            }
        }

        /// <summary>
        /// A later result from the connection's AsyncSendResult event is passed on by AsyncSendRes
        /// as a bool.
        /// </summary>
        public void SendMessageAsynchronously(byte moduleAddress, byte[] msg)
        {
            GuardedSerialConnection.SendResultEnum res = gscInstArray[moduleAddress].SendFrameAsynchronously(CreateDataFrame(msg));
            if (debugMode)
            {
                Console.WriteLine(Encoding.ASCII.GetString(msg) + " address: " + moduleAddress + " : " + res);
            }
            if (GuardedSerialConnection.SendResultEnum.CONNECTION_LOST == res)
                ModDisconnected(gscInstArray[moduleAddress].fbIndex);
        }

        public void ActivateFoundModules()
        {
            LogMessage(ScriptLogger.MsgSeverity.INFO, "Activating modules...");
            // A null gscInstArray, as left after a failed search, gives an empty list and the
            // error below instead of an exception.
            List<GuardedSerialConnection> nonNullGSCList = new List<GuardedSerialConnection>(gscInstArray ?? new GuardedSerialConnection[0]);
            if (nonNullGSCList.Count == 0)
            {
                LogEndScriptError("No suitable modules to activate exists.");
                return;
            }

            // The activation frame is the bare two-byte heading; the SendFrame results are not
            // checked.
            byte[] frame = new byte[frameHeadingLength];
            frame[0] = (byte)MessageTypeByte.ACTIVATE_MODULE;
            frame[1] = (byte)ReservedByte.NO_DATA;

            foreach (GuardedSerialConnection gsc in nonNullGSCList)
            {
                gsc.SendFrame(frame);
            }
            LogMessage(ScriptLogger.MsgSeverity.INFO, "Modules activated.");
        }

        public void ClosePorts()
        {
            // A failed search or an earlier close leaves no connections to close.
            if (gscInstArray != null) DismissAllGSCs();
        }
        #endregion
        #endregion internal function interfaces

        /// <summary>
        /// Subscribed to each connection's ConnectionReset; feedbackIndex is the port index, so
        /// both names are read from the port-indexed arrays.
        /// </summary>
        private void ConnReset(byte feedbackIndex)
        {
            LogEndScriptError("Module " + sharedScanResultTable.ModuleNameArray[feedbackIndex] + " connection reset on port " + feedbackIndex + ":" + sharedScanResultTable.PortNameArray[feedbackIndex] + ".");
        }


        private void MsgReceived(byte feedbackIndex, byte[] message)
        {
            // Frames of other types are dropped here; {DATA, NO_DATA, 7, 9} raises MessageReceived
            // with {7, 9} and the module number mapped from the port.
            if ((byte)MessageTypeByte.DATA == message[0]) // data frame
            {
                byte[] payload = new byte[message.Length - frameHeadingLength];
                Array.Copy(message, frameHeadingLength, payload, 0, message.Length - frameHeadingLength);

                MessageReceived(serialToModuleMapTable[feedbackIndex], payload);
            }
        }

        /// <summary>
        /// Reached from the watchdog timeout and from a CONNECTION_LOST send result; closes every
        /// connection on that port and reports the module number to subscribers.
        /// </summary>
        private void ModDisconnected(byte feedbackIndex)
        {
            for (var index = 0; index < gscInstArray.Length; index++)
            {
                if ((null != gscInstArray[index])&&(gscInstArray[index].fbIndex == feedbackIndex))
                    gscInstArray[index].ClosePortConnection();
            }
            ModuleDisconnected(serialToModuleMapTable[feedbackIndex]);
        }

        private void AsyncSendRes(byte feedbackIndex, GuardedSerialConnection.SendResultEnum resEnum)
        {
            // Only ACKNOWLEDGED maps to true; every other send result is reported as false.
            AsyncSendResult(serialToModuleMapTable[feedbackIndex], (GuardedSerialConnection.SendResultEnum.ACKNOWLEDGED == resEnum));
        }

        private void LogMessage(ScriptLogger.MsgSeverity severity, string message)
        {
            m_scriptLogger.LogMessage(severity, AddBaseClassNameToMsg(this.ToString(), message));
        }

        private void LogEndScriptError(string message)
        {
            m_scriptLogger.LogEndScriptError(AddBaseClassNameToMsg(this.ToString(), message));
        }
        
        /// <summary>
        /// Probes one port for its module name: the constructor places a fresh connection at the
        /// port's slot in gscInstArray, and GetName, run on its own thread, opens it, arms the
        /// timeout and sends MODULE_NAME_QUERY. Each path that ends the probe sets that port's
        /// event in modScanFinishedEventArray, which SearchModules waits on.
        /// </summary>
        private class ModuleNameacquiring
        {

            private string portName;
            private int baudRate;
            private int indexInPortArray;
            private ModuleManagementLayer mmLayer;
            private System.Timers.Timer timeoutTimer;

            public ModuleNameacquiring(int indexInPortArr, ModuleManagementLayer mml)
            {
                this.portName = mml.sharedScanResultTable.PortNameArray[indexInPortArr];
                // Copied at construction so the thread uses the rate of the search that created
                // it.
                this.baudRate = mml.searchedBaudRate;
                this.indexInPortArray = indexInPortArr;
                this.mmLayer = mml;
                this.mmLayer.gscInstArray[indexInPortArray] = new GuardedSerialConnection((byte)indexInPortArr, mmLayer.nopMessagePrefix);
            }

            public void GetName()
            {
                // Attached before the port opens and the query is sent, so a reply cannot arrive
                // before the handler is in place.
                mmLayer.gscInstArray[indexInPortArray].FrameReceived += NameReceived;

                switch (mmLayer.gscInstArray[indexInPortArray].OpenPortConnection(this.portName, this.baudRate, GuardedSerialConnection.ParityEnum.NONE))
                {
                    case GuardedSerialConnection.ConnectionResultEnum.ESTABLISHED:
                        //send a module name query frame
                        byte[] frame = new byte[frameHeadingLength];
                        frame[0] = (byte)MessageTypeByte.MODULE_NAME_QUERY;
                        frame[1] = (byte)ReservedByte.NO_DATA;
                        if (debugMode)
                            Console.WriteLine("Create timer: " + portName);
                        // Started before SendFrame, so the limit counts from just before the query
                        // goes out; AutoReset false makes it fire once.
                        timeoutTimer = new System.Timers.Timer(nameAcquiringTimeout);
                        timeoutTimer.AutoReset = false;
                        timeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(TimeoutPassed);
                        timeoutTimer.Start();

                        // A query that is not acknowledged ends the probe at once: the timer is
                        // stopped, the port closed and the event set.
                        if (GuardedSerialConnection.SendResultEnum.ACKNOWLEDGED != mmLayer.gscInstArray[indexInPortArray].SendFrame(frame))
                        {
                            timeoutTimer.Stop();
                            if (debugMode)
                                Console.WriteLine("Closing " + portName + " (fail)");
                            mmLayer.gscInstArray[indexInPortArray].ClosePortConnection();
                            mmLayer.modScanFinishedEventArray[indexInPortArray].Set();
                        }
                        break;

                    case GuardedSerialConnection.ConnectionResultEnum.NOT_ESTABLISHED:
                        mmLayer.LogMessage(ScriptLogger.MsgSeverity.INFO, "Connection not established on port " + indexInPortArray + ":" + portName + ".");
                        mmLayer.gscInstArray[indexInPortArray].ClosePortConnection();
                        mmLayer.modScanFinishedEventArray[indexInPortArray].Set();
                        break;

                    // The port could not be opened, so it is not closed; its name stays null and
                    // DismissNeedlessGSCs skips it.
                    case GuardedSerialConnection.ConnectionResultEnum.PORT_UNAVAILABLE:
                        mmLayer.LogMessage(ScriptLogger.MsgSeverity.INFO, "Port " + indexInPortArray + " unavailable.");
                        mmLayer.modScanFinishedEventArray[indexInPortArray].Set();
                        break;
                }


            }
            private void TimeoutPassed(object sender, EventArgs e)
            {
                // Runs on a timer thread; the name stays null, so this port counts as having no
                // module.
                mmLayer.LogMessage(ScriptLogger.MsgSeverity.INFO, "Name acquiring timeout expired on port " + indexInPortArray + ":" + portName + ".");
                mmLayer.gscInstArray[indexInPortArray].ClosePortConnection();
                mmLayer.modScanFinishedEventArray[indexInPortArray].Set();
            }
            private void NameReceived(byte feedbackIndex, byte[] modName)
            {
                // A reply needs the MODULE_NAME type byte and at least four bytes, the heading
                // plus two name characters; anything else is ignored and the timeout ends the
                // probe. On success the port stays open so DismissNeedlessGSCs can keep or close
                // it.
                if ((Byte)MessageTypeByte.MODULE_NAME == modName[0] && 4 <= modName.Length)
                {
                    this.timeoutTimer.Stop();
                    // Decodes the whole frame as ASCII and drops the first two characters, which
                    // are the heading bytes.
                    string realName = Encoding.ASCII.GetString(modName).Substring(frameHeadingLength);
                    mmLayer.sharedScanResultTable.ModuleNameArray[indexInPortArray] = realName;
                    // Detached so that once DismissNeedlessGSCs attaches MsgReceived, later frames
                    // on this connection go only there.
                    mmLayer.gscInstArray[indexInPortArray].FrameReceived -= NameReceived;
                    mmLayer.LogMessage(ScriptLogger.MsgSeverity.INFO, "Name '" + realName + "' acquired on port " + indexInPortArray + ":" + portName + ".");

                    mmLayer.modScanFinishedEventArray[indexInPortArray].Set();
                }
            }
        }
    }
}
