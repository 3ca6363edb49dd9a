/*
 * Wraps a SerialDataLinkLayer with a lock and an optional watchdog timer, and re-raises the link
 * layer's events tagged with an index byte chosen by the caller. Callers open the port, may call
 * StartWatchdog, then send frames synchronously or asynchronously. Opens, closes, sends and
 * watchdog probes all take sendLock, so they never overlap on the link layer. Each send stops the
 * watchdog; a good synchronous send or any asynchronous result callback restarts it, so the timer
 * only expires after an idle interval. On expiry a probe frame is sent, and a failed probe raises
 * WatchdogTimeout instead of rearming.
 */
using System;
using SerialLinkLayer;

namespace GuardedSC
{
    class GuardedSerialConnection
    {
        /// <summary>
        /// Does the port work. It is created once in the constructor and reused across every open
        /// and close.
        /// </summary>
        SerialDataLinkLayer sdllInstance;

        /// <summary>
        /// Null until StartWatchdog runs. AutoReset is off, so each Start gives at most one Elapsed
        /// call.
        /// </summary>
        System.Timers.Timer WDInst;

        public enum ConnectionResultEnum { PORT_UNAVAILABLE, ESTABLISHED, NOT_ESTABLISHED };
        /// <summary>
        /// OpenPortConnection casts these to the link layer's parity enum by number, not by name:
        /// NONE=0, ODD=1, EVEN=2.
        /// </summary>
        public enum ParityEnum { EVEN = 2, NONE = 0, ODD = 1 };
        /// <summary>
        /// Link-layer send results are cast into this enum by number, so FAIL through NO_RESPONSE
        /// line up by value. This class returns CONNECTION_LOST for FAIL, NO_RESPONSE or an
        /// exception on a send.
        /// </summary>
        public enum SendResultEnum { FAIL = 0, TRANSMITTED = 1, ACKNOWLEDGED = 2, NO_RESPONSE = 3, CONNECTION_LOST = 4 };

        /// <summary>
        /// The watchdog probe sends this unchanged as a complete frame.
        /// </summary>
        byte[] nopMessagePrefix;

        /// <summary>
        /// Passed as the first argument of every event this class raises; fbIndex exposes it
        /// read-only.
        /// </summary>
        byte feedbackIndex;

        public byte fbIndex { get { return feedbackIndex; } }

        #region [Delegates]

        public delegate void FrameReceivedDelegate(byte index, byte[] frm);

        public delegate void AsyncSendResultDelegate(byte index, SendResultEnum result);

        public delegate void ConnectionResetDelegate(byte index);

        public delegate void ConnectionLostDelegate(byte index);

        #endregion

        #region [Events]

        public event FrameReceivedDelegate FrameReceived = null;

        public event AsyncSendResultDelegate AsyncSendResult = null;

        public event ConnectionResetDelegate ConnectionReset = null;

        /// <summary>
        /// Raised on the timer's thread when the probe fails or throws, and the watchdog is left
        /// stopped afterwards.
        /// </summary>
        public event ConnectionLostDelegate WatchdogTimeout = null;
        #endregion

        public bool IsOpen { get { return sdllInstance.IsOpen; } }

        /// <summary>
        /// Serialises both opens and closes, both sends and the watchdog probe. Monitor is
        /// reentrant, which lets OpenPortConnection call ClosePortConnection while it already holds
        /// the lock.
        /// </summary>
        object sendLock = new object();

        /// <summary>
        /// Subscribes to the link layer's events once; the private handlers forward each one with
        /// feedbackIndex. The prefix array is kept by reference, not copied.
        /// </summary>
        public GuardedSerialConnection(byte fbIndex, byte[] nopMsgPrefix)
        {
            nopMessagePrefix = nopMsgPrefix;

            feedbackIndex = fbIndex;

            sdllInstance = new SerialDataLinkLayer();
            sdllInstance.ConnectionReset += new SerialDataLinkLayer.t_CommunicationResetDelegate(ConnectionResetMethod);
            sdllInstance.FrameReceived += new SerialDataLinkLayer.t_MessageReceivedDelegate(FrameReceivedMethod);
            sdllInstance.AsyncSendResult += new SerialDataLinkLayer.t_SendResultDelegate(AsyncSendResultMethod);
        }

        /// <summary>
        /// Disposes any earlier timer, so a second call replaces the first rather than adding
        /// another. wdTime is in milliseconds and must be positive, because Timer.Interval throws
        /// ArgumentException for zero or negative values. The timer starts at once, whether or not
        /// the port is open.
        /// </summary>
        public void StartWatchdog(int wdTime)
        {
            if (WDInst != null)
            {
                WDInst.Dispose();
                WDInst = null;
            }
            WDInst = new System.Timers.Timer();
            WDInst.Interval = wdTime;
            WDInst.Elapsed += new System.Timers.ElapsedEventHandler(WatchdogTimerHandler);
            WDInst.AutoReset = false;
            WDInst.Start();
        }

        /// <summary>
        /// Returns ESTABLISHED only when the port opens and EstablishConnection returns true. A
        /// refused handshake closes the port and returns NOT_ESTABLISHED. Any other open result
        /// returns PORT_UNAVAILABLE.
        /// </summary>
        public ConnectionResultEnum OpenPortConnection(string portName, int baudRate, ParityEnum parEnum)
        {
            lock (sendLock)
            {
                // The parity cast passes the number, so EVEN arrives as 2.
                SerialDataLinkLayer.OpenResultEnum openResEnum = sdllInstance.OpenPort(portName, baudRate, (SerialDataLinkLayer.ParityEnum)parEnum);
                if (openResEnum == SerialDataLinkLayer.OpenResultEnum.SUCCESS)
                {
                    bool retVal;
                    try
                    {
                        retVal = sdllInstance.EstablishConnection();
                    }
                    catch (Exception e)
                    {
                        // A failure while establishing closes the port before it escapes, and the
                        // lock is left as the exception propagates.
                        ClosePortConnection();
                        throw new Exception("Establish error", e);
                    }
                    if (retVal == true)
                    {
                        return ConnectionResultEnum.ESTABLISHED;
                    }
                    else
                    {
                        ClosePortConnection();
                        return ConnectionResultEnum.NOT_ESTABLISHED;
                    }
                }
                else if (SerialDataLinkLayer.OpenResultEnum.ALREADY_OPENED == openResEnum)
                {
                    // An ALREADY_OPENED result closes the port through ClosePortConnection, which
                    // also stops the watchdog, but the call still reports PORT_UNAVAILABLE.
                    ClosePortConnection();
                }
                return ConnectionResultEnum.PORT_UNAVAILABLE;
            }
        }

        /// <summary>
        /// Stops the watchdog without disposing it, so a later good send or StartWatchdog can run
        /// it again.
        /// </summary>
        public void ClosePortConnection()
        {
            lock (sendLock)
            {
                if (WDInst != null)
                {
                    WDInst.Stop();
                }
                sdllInstance.ClosePort();
            }
        }

        /// <summary>
        /// Blocks until the link layer returns a result. FAIL, NO_RESPONSE and any exception all
        /// map to CONNECTION_LOST and leave the watchdog stopped. Other results, such as
        /// TRANSMITTED or ACKNOWLEDGED, are returned as they are and restart it.
        /// </summary>
        public SendResultEnum SendFrame(byte[] frame)
        {
            lock (sendLock)
            {
                SendResultEnum retEnum;
                if (WDInst != null)
                {
                    // Stopping the timer first keeps the watchdog from expiring while this send
                    // holds the lock.
                    WDInst.Stop();
                }
                try
                {
                    retEnum = (SendResultEnum)sdllInstance.SendFrame(frame);
                    if ((retEnum == SendResultEnum.FAIL) || (retEnum == SendResultEnum.NO_RESPONSE))
                    {
                        return SendResultEnum.CONNECTION_LOST;
                    }
                    else
                    {
                        if (WDInst != null)
                        {
                            // Stop followed by Start begins a full new interval, so the watchdog
                            // measures idle time since the last good send.
                            WDInst.Start();
                        }
                        return retEnum;
                    }
                }
                catch
                {
                    return SendResultEnum.CONNECTION_LOST;
                }
            }
        }

        /// <summary>
        /// Returns TRANSMITTED when the link layer accepts the frame for background sending. Any
        /// other result, or an exception, gives CONNECTION_LOST. The watchdog is stopped here and
        /// never restarted by this method; only AsyncSendResultMethod restarts it when the link
        /// layer reports an outcome.
        /// </summary>
        public SendResultEnum SendFrameAsynchronously(byte[] frame)
        {
            lock (sendLock)
            {
                if (WDInst != null)
                {
                    WDInst.Stop();
                }
                try
                {
                    if (SerialDataLinkLayer.SendResultEnum.TRANSMITTED != sdllInstance.SendFrameAsynchronously(frame))
                    {
                        return SendResultEnum.CONNECTION_LOST;
                    }
                    else
                    {
                        return SendResultEnum.TRANSMITTED;
                    }
                }
                catch
                {
                    return SendResultEnum.CONNECTION_LOST;
                }
            }
        }

        /// <summary>
        /// Static, so it can be called before any instance exists or any port is opened.
        /// </summary>
        public static string[] GetSerialPortNames()
        {
            return SerialDataLinkLayer.GetPortNames();
        }

        private void FrameReceivedMethod(byte[] frame)
        {
            if (FrameReceived != null)
            {
                FrameReceived(feedbackIndex, frame);
            } 
        }

        private void ConnectionResetMethod()
        {
            if (ConnectionReset != null)
            {
                ConnectionReset(feedbackIndex);
            }
        }

        /// <summary>
        /// The result is cast by number into this class's enum. A FAIL arrives as FAIL here,
        /// whereas the synchronous path would turn it into CONNECTION_LOST.
        /// </summary>
        private void AsyncSendResultMethod(SerialDataLinkLayer.SendResultEnum resEnum)
        {
            // The timer is restarted whether or not a handler is subscribed.
            if (WDInst != null)
            {
                WDInst.Start();
            }
            if (AsyncSendResult != null)
            {
                AsyncSendResult(feedbackIndex, (SendResultEnum)resEnum);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, once per Start, because AutoReset is off. TryEnter keeps a
        /// probe from being sent while another call holds the lock.
        /// </summary>
        void WatchdogTimerHandler(object sender, EventArgs e)
        {
            if (System.Threading.Monitor.TryEnter(sendLock))
            {
                try
                {
                    // Calls the link layer's synchronous send directly rather than this class's
                    // SendFrame, so the probe itself does not stop or restart the watchdog.
                    SendResultEnum retEnum = (SendResultEnum)sdllInstance.SendFrame(nopMessagePrefix);
                    if ((retEnum == SendResultEnum.FAIL) || (retEnum == SendResultEnum.NO_RESPONSE))
                    {
                        if (WatchdogTimeout != null) WatchdogTimeout(feedbackIndex);
                    }
                    else
                    {
                        // A good probe rearms the timer for another interval. A failed probe
                        // leaves it stopped, so WatchdogTimeout fires at most once until something
                        // restarts the timer.
                        WDInst.Start();
                    }
                }
                catch
                {
                    if (WatchdogTimeout != null) WatchdogTimeout(feedbackIndex);
                }
                finally
                {
                    System.Threading.Monitor.Exit(sendLock);
                }
            }
            else
            {
                // Waits for the send or close that holds the lock, and rearms only while the
                // port is still open.
                lock (sendLock)
                {
                    if (sdllInstance.IsOpen) WDInst.Start();
                }
            }
        }
    }
}
