/*
 * Runs a framed, acknowledged link over a SerialPort. Outgoing payloads get a start byte, a
 * two-byte header holding the length and either a frame number or a reset flag, and a checksum,
 * with reserved bytes escaped, and are resent on a timer until the peer acknowledges or the
 * retries run out. Incoming bytes go from DataReceived, or a polling thread under Mono, through
 * RemovePrefix and RemoveFrameItemsAndCheckCrc into ProcessValidMessage, which drives the transmit
 * state under StateMachineLock, sends ACKs and queues payloads. Two background threads drain the
 * received-payload and send-result queues and raise FrameReceived and AsyncSendResult outside any
 * lock. Sends succeed only after EstablishConnection or a peer reset has made the transmit state
 * READY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Threading;
using System.Timers;

namespace SerialLinkLayer
{
    class SerialDataLinkLayer
    {
        #region constants

        /// <summary>
        /// Frame delimiter; any header, payload or checksum byte equal to this, PREFIX_BYTE or
        /// ASCII_START_BYTE is escaped by AddDataToList, so in written frames this value appears
        /// only at a frame start.
        /// </summary>
        private const byte START_BYTE = 0xE9;
        private const byte PREFIX_BYTE = 0xED;
        private const byte ASCII_START_BYTE = (byte)':';
        private const byte CRC_SEED = 0xFF;

        /// <summary>
        /// Bits of the first header byte: 0x40 carries the alternating frame number, 0x80 marks a
        /// reset, and the low nibble holds the top four bits of the 12-bit payload length.
        /// </summary>
        private const byte FRAME_NUMBER_MASK = 0x40;
        private const byte RESET_MASK = 0x80;
        private const byte LENGTH_MASK = 0x0F;

        /// <summary>
        /// Counts resends after the first write: with the 200 ms timeout a frame is written at most
        /// four times and reported as failed about 800 ms after the first write.
        /// </summary>
        private const int MAX_REPEATS = 3;
        private const int MAX_MESSAGE_LENGTH = 0x0FFF;

        /// <summary>
        /// Start byte, two header bytes and checksum, counted before escaping; escaping can make
        /// the written frame longer.
        /// </summary>
        private const int FRAME_OVERHEAD = 4;
        private const int FRAME_HEADER_LENGTH = 2;

        private const ushort RESPONSE_TIMEOUT = 200; //ms
        private const ushort PERIODIC_THREAD_CHECK = 1000; //ms
        
        #endregion

        #region enums

        public enum OpenResultEnum
        {
            SUCCESS,
            ALREADY_OPENED,
            UNAVAILABLE
        }

        /// <summary>
        /// Values equal the System.IO.Ports.Parity members so OpenPort can cast directly.
        /// </summary>
        public enum ParityEnum
        {
            NONE = Parity.None,
            ODD = Parity.Odd,
            EVEN = Parity.Even
        }

        public enum TypicalBaudRates
        {
            Speed_600 = 600,
            Speed_1200 = 1200,
            Speed_2400 = 2400,
            Speed_4800 = 4800,
            Speed_9600 = 9600,
            Speed_19200 = 19200,
            Speed_38400 = 38400,
            Speed_57600 = 57600,
            Speed_115000 = 115000
        }

        /// <summary>
        /// Callers see TRANSMITTED only from SendFrameAsynchronously; SendFrame reports NO_RESPONSE
        /// when its frame ends without an ACK or the port closes.
        /// </summary>
        public enum SendResultEnum
        {
            FAIL,
            TRANSMITTED,
            ACKNOWLEDGED,
            NO_RESPONSE
        }

        #endregion

        #region stateMachineEnums

        /// <summary>
        /// Selects where MessageAcknowledgeEvent delivers a frame's final result: the async queue,
        /// the SendFrame waiter or the EstablishConnection waiter.
        /// </summary>
        private enum ModeEnum
        {
            NOT_INITIALIZED,
            SYNCHRONOUS,
            ASYNHCRONOUS,
            ESTABLISH
        }

        private enum TSEnum //wysyłanie
        {
            NOT_INITIALIZED,
            WAITING_FOR_RESET_ACK,
            READY,
            WAITING_FOR_ACK
        }

        private enum RSEnum
        {
            WAITING_FOR_START_BYTE,
            HEADER_1ST_BYTE,
            HEADER_2ND_BYTE,
            DATA,
            CRC
        }//odbieranie

        #endregion

        #region structures

        /// <summary>
        /// Shared monitor between a blocked caller and MessageAcknowledgeEvent: the producer sets
        /// Result and NewResult, and the waiter clears NewResult after reading Result.
        /// </summary>
        private class Response
        {
            public SendResultEnum Result;
            public bool NewResult;
        }

        #endregion

        #region delegates and events

        public delegate void t_SendResultDelegate(SendResultEnum result);
        public delegate void t_MessageReceivedDelegate(byte[] data);
        public delegate void t_CommunicationResetDelegate();
        public delegate void t_CommunicationEstablishedDelegate();

        private t_SendResultDelegate m_AsyncSendResult;
        private t_MessageReceivedDelegate m_FrameReceived;
        private t_CommunicationResetDelegate m_ConnectionReset;
        private t_CommunicationEstablishedDelegate m_ConnectionEstablished;

        public event t_SendResultDelegate AsyncSendResult
        {
            add
            {
                lock(this) this.m_AsyncSendResult += value;
            }
            remove
            {
                lock(this) this.m_AsyncSendResult -= value;
            }
        }
        /// <summary>
        /// Raised on the receive message queue thread with each new payload, header stripped, in
        /// arrival order.
        /// </summary>
        public event t_MessageReceivedDelegate FrameReceived
        {
            add
            {
                lock (this) this.m_FrameReceived += value;
            }
            remove
            {
                lock (this) this.m_FrameReceived -= value;
            }
        }
        private void ConnectionResetAsyncResult(IAsyncResult result) { }
        /// <summary>
        /// Raised through BeginInvoke when the peer sends a reset while this side was READY or
        /// waiting for an ACK.
        /// </summary>
        public event t_CommunicationResetDelegate ConnectionReset
        {
            add
            {
                lock (this) this.m_ConnectionReset += value;
            }
            remove
            {
                lock (this) this.m_ConnectionReset -= value;
            }
        }
        private void ConnectionEstablishedAsyncResult(IAsyncResult result) { }
        /// <summary>
        /// Raised the same way when a reset arrives while this side was not initialized or waiting
        /// for its own reset ACK.
        /// </summary>
        public event t_CommunicationEstablishedDelegate ConnectionEstablished
        {
            add
            {
                lock (this) this.m_ConnectionEstablished += value;
            }
            remove
            {
                lock (this) this.m_ConnectionEstablished -= value;
            }
        }

        #endregion

        #region attributes

        //obiekt odpowiedzialny za komunikację przez Rs232
        SerialPort SerialPortInst;
        //wątek komunikacji zwrócenia wiadomości do wyższej warstwy
        private Thread RxMessageQueueThread;
        //wątek komunikacji przekazania wyniku transmisji ramki do wyższej warstwy
        private Thread RxSendResultQueueThread;
        //thread handing received bytes to the receive handler where the runtime is Mono
        private Thread RxPollingThread;
        //Tryb ustawienia
        private ModeEnum AsynchronousMode;

        //Stan warstwy wysyłania
        private TSEnum TransmitState;

        /// <summary>
        /// Filled by the receive path and drained by RxMessageQueueThread; both sides lock the
        /// queue itself and use it as the Wait/Pulse monitor, as AsyncResponse is used for send
        /// results.
        /// </summary>
        private Queue<byte[]> RxMessageQueue = new Queue<byte[]>();
        private Queue<SendResultEnum> AsyncResponse = new Queue<SendResultEnum>();

        //licznik
        private byte TxFrameCounter;

        //właściwy bufor z ramką do przetransmitowania
        private byte[] TxFrameBuffer;


        private Response SyncResponse = new Response();
        private Response EstablishResponse = new Response();

        //timer do odmierzania odpowiedzi
        private System.Timers.Timer ResponseTimer;
        /// <summary>
        /// Resends of TxFrameBuffer for the frame or reset now awaiting an ACK; zeroed whenever a
        /// new one is sent.
        /// </summary>
        private int TxRepeats;
        /// <summary>
        /// StateMachineLock serializes the transmit state, counters and timer between callers, the
        /// timer thread and the receive path; WriteLock is taken only around the port write itself.
        /// </summary>
        private object StateMachineLock = new object();
        private object WriteLock = new object();
        //Stan warstwy odbierania
        private RSEnum ReceiveState;

        //detekcja prefiksu
        private bool PrefixDetected;
        //właściwy bufor 
        private List<byte> RxBufferList = new List<byte>();

        //Długość odbsierzanej wiadomości
        int RxMesageLength;
        //Właściwy powtórzony przez odbiorce numer ramki
        private byte RxFrameCounter;

        #endregion

        public SerialDataLinkLayer()
        {
            SerialPortInst = new SerialPort();
            // Room for four maximal frames before escaping: 4 × (4095 + 4) = 16396 bytes.
            SerialPortInst.ReadBufferSize = 4 * (MAX_MESSAGE_LENGTH + FRAME_OVERHEAD);
            SerialPortInst.WriteBufferSize = 4 * (MAX_MESSAGE_LENGTH + FRAME_OVERHEAD);
            SerialPortInst.DataReceived += new SerialDataReceivedEventHandler(SerialPortInst_DataReceived);
            // One-shot timer, restarted after each write that expects an answer and stopped when
            // the ACK arrives.
            ResponseTimer = new System.Timers.Timer(RESPONSE_TIMEOUT);
            ResponseTimer.Elapsed += new ElapsedEventHandler(TransmitTimeoutElapsed);
            ResponseTimer.AutoReset = false;
        }

        public static String[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Resets both state machines and frame counters, opens the port and starts the dispatch
        /// threads; any exception on the way gives UNAVAILABLE.
        /// </summary>
        public OpenResultEnum OpenPort(string portName, int baudRate, ParityEnum parity)
        {
            lock (StateMachineLock)
            {
                AsynchronousMode    = ModeEnum.NOT_INITIALIZED;
                TransmitState       = TSEnum.NOT_INITIALIZED;
                ReceiveState        = RSEnum.WAITING_FOR_START_BYTE;
                TxFrameCounter      = 0;
                RxFrameCounter      = 0;
                try
                {
                    if (SerialPortInst.IsOpen) return OpenResultEnum.ALREADY_OPENED;
                    SerialPortInst.PortName = portName;
                    SerialPortInst.BaudRate = baudRate;
                    SerialPortInst.Parity = (Parity)parity;
                    SerialPortInst.Open();
                    // Each dispatch thread loops until it sees the port closed.
                    RxMessageQueueThread = new Thread(RxMessageQueueThreadStart);
                    RxMessageQueueThread.IsBackground = true;
                    RxMessageQueueThread.Name = "Receive message queue";
                    RxMessageQueueThread.Start();
                    RxSendResultQueueThread = new Thread(MessageAcknowledgeThreadStart);
                    RxSendResultQueueThread.IsBackground = true;
                    RxSendResultQueueThread.Name = "Send result queue";
                    RxSendResultQueueThread.Start();
                    // Mono's SerialPort never raises DataReceived, so there a third thread polls
                    // the port and calls the same handler.
                    if (Type.GetType("Mono.Runtime") != null)
                    {
                        RxPollingThread = new Thread(RxPollingThreadStart);
                        RxPollingThread.IsBackground = true;
                        RxPollingThread.Name = "Receive polling";
                        RxPollingThread.Start();
                    }
                    return OpenResultEnum.SUCCESS;
                }
                catch
                {
                    return OpenResultEnum.UNAVAILABLE;
                }
            }
        }

        public OpenResultEnum OpenPort(string portName, TypicalBaudRates baudRate, ParityEnum parity)
        {
            return this.OpenPort(portName, (int)baudRate, parity);
        }

        /// <summary>
        /// Stops retries, drops undelivered received payloads and returns both state machines to
        /// their initial states before closing; callers blocked in SendFrame or EstablishConnection
        /// notice the closed port within PERIODIC_THREAD_CHECK and return a failure.
        /// </summary>
        public void ClosePort()
        {
            lock (StateMachineLock)
            {
                ResponseTimer.Stop();
                lock(RxMessageQueue) RxMessageQueue.Clear();
                TransmitState = TSEnum.NOT_INITIALIZED;
                ReceiveState = RSEnum.WAITING_FOR_START_BYTE;
                try
                {
                    if (SerialPortInst.IsOpen) SerialPortInst.Close();
                }
                catch { }
            }
        }

        public bool IsOpen
        {
            get { return SerialPortInst.IsOpen; }
        }

        /// <summary>
        /// Sends a reset frame and blocks until its ACK, a peer reset, the retry limit or a port
        /// close; returns true at once when already READY and false when a frame or reset is
        /// pending. The write throws if the port is not open.
        /// </summary>
        public bool EstablishConnection()
        {
            lock (StateMachineLock)
            {
                // Set before the reset is sent so the reset ACK is routed to EstablishResponse
                // rather than to a synchronous or asynchronous sender; a call that sends no reset
                // leaves the routing of a pending frame's result as it is.
                if (TransmitState == TSEnum.NOT_INITIALIZED) AsynchronousMode = ModeEnum.ESTABLISH;
                switch (TransmitState)
                {
                    case TSEnum.NOT_INITIALIZED:
                        TxRepeats = 0;
                        RxFrameCounter = 0;
                        TxFrameCounter = 0;
                        // Counters restart at 0 so the reset ACK, whose header byte is 0, matches
                        // TxFrameCounter in ProcessValidMessage.
                        TxFrameBuffer = AssemblyResetFrame();
                        EnqueueDataToTransmit(TxFrameBuffer);
                        TransmitState = TSEnum.WAITING_FOR_RESET_ACK;
                        ResponseTimer.Start();
                        break;
                    case TSEnum.READY:
                        return true; //already ready
                    default: return false;
                }
            }
            //wait for response
            lock (EstablishResponse)
            {
                // Waits in one-second slices so a port closed elsewhere ends the wait even if no
                // result is ever pulsed.
                while (!EstablishResponse.NewResult && SerialPortInst.IsOpen)
                {
                    Monitor.Wait(EstablishResponse, PERIODIC_THREAD_CHECK);
                }
                EstablishResponse.NewResult = false;
                if (EstablishResponse.Result == SendResultEnum.ACKNOWLEDGED && SerialPortInst.IsOpen) return true;
                else return false;
            }
        }

        /// <summary>
        /// Toggles between 0 and FRAME_NUMBER_MASK (0x40); any nonzero value becomes 0.
        /// </summary>
        private void IncrementFrameNumber(ref byte number)
        {
            if (number == 0) number = FRAME_NUMBER_MASK;
            else number = 0;
        }

        /// <summary>
        /// Runs on the send result thread: takes one result under the queue lock and raises
        /// AsyncSendResult after releasing it, so a slow handler does not block
        /// MessageAcknowledgeEvent. Once the port is closed it exits, leaving queued results
        /// undelivered.
        /// </summary>
        private void MessageAcknowledgeThreadStart()
        {
            do
            {
                SendResultEnum waitingResult;
                lock (AsyncResponse)
                {
                    while (AsyncResponse.Count == 0 && SerialPortInst.IsOpen) Monitor.Wait(AsyncResponse, PERIODIC_THREAD_CHECK);
                    if (!SerialPortInst.IsOpen) break;
                    waitingResult = AsyncResponse.Dequeue();
                }
                if (m_AsyncSendResult != null) m_AsyncSendResult(waitingResult);
            } while (true);
        }

        private void MessageAcknowledgeEvent(SendResultEnum success)
        {
            // Results are routed by the mode of the most recent call that sent a frame; with
            // NOT_INITIALIZED a result is dropped.
            switch (AsynchronousMode)
            {
                case ModeEnum.ASYNHCRONOUS:
                    lock (AsyncResponse)
                    {
                        AsyncResponse.Enqueue(success);
                        Monitor.Pulse(AsyncResponse);
                    }
                    break;
                case ModeEnum.SYNCHRONOUS:
                    lock (SyncResponse)
                    {
                        SyncResponse.Result = success;
                        SyncResponse.NewResult = true;
                        Monitor.Pulse(SyncResponse);
                    }
                    break;
                case ModeEnum.ESTABLISH:
                    lock (EstablishResponse)
                    {
                        EstablishResponse.Result = success;
                        EstablishResponse.NewResult = true;
                        Monitor.Pulse(EstablishResponse);
                    }
                    break;
                default: return;
            }
        }

        private void EnqueueDataToTransmit(byte[] data)
        {
            if (!SerialPortInst.IsOpen) throw new Exception("Port is not opened");
            lock (WriteLock)
            {
                try
                {
                    SerialPortInst.Write(data, 0, data.Length);
                }
                catch (Exception ex)
                {
                    throw new Exception("transmit error", ex);
                }
            }
        }

        /// <summary>
        /// Caller must hold StateMachineLock. Only in READY does it build and write a data frame
        /// with the current TxFrameCounter; the counter toggles only when the matching ACK arrives,
        /// so every resend carries the same number.
        /// </summary>
        private SendResultEnum StartTransmission(byte[] appData)
        {
            switch (TransmitState)
            {
                case TSEnum.READY:
                    TxRepeats = 0;
                    TxFrameBuffer = AssemblyMessageFrame(appData, TxFrameCounter);
                    // If building or writing throws, the exception reaches the caller while
                    // TransmitState stays READY and no timer runs.
                    EnqueueDataToTransmit(TxFrameBuffer);
                    TransmitState = TSEnum.WAITING_FOR_ACK;
                    ResponseTimer.Start();
                    return SendResultEnum.TRANSMITTED;
                default: return SendResultEnum.FAIL;
            }
        }

        /// <summary>
        /// Returns at once: TRANSMITTED means the frame was written and its final ACKNOWLEDGED or
        /// FAIL arrives through AsyncSendResult; FAIL means the link was not READY.
        /// </summary>
        public SendResultEnum SendFrameAsynchronously(byte[] appData)
        {
            SendResultEnum status;
            lock (StateMachineLock)
            {
                // A send refused while another frame awaits its ACK leaves that frame's routing.
                if (TransmitState == TSEnum.READY) AsynchronousMode = ModeEnum.ASYNHCRONOUS;
                status = StartTransmission(appData);
            }
            return status;
        }

        /// <summary>
        /// Blocking send: ACKNOWLEDGED once the peer acks, FAIL if the link was not READY,
        /// NO_RESPONSE after the retries run out, a peer reset drops the frame, or the port closes.
        /// </summary>
        public SerialDataLinkLayer.SendResultEnum SendFrame(byte[] appData)
        {
            SendResultEnum status;
            lock (StateMachineLock)
            {
                if (TransmitState == TSEnum.READY) AsynchronousMode = ModeEnum.SYNCHRONOUS;
                status = this.StartTransmission(appData);
            }
            if (status != SendResultEnum.TRANSMITTED) return SendResultEnum.FAIL; //something went wrong during transmision preparation
            lock (SyncResponse)
            {
                // A result is consumed by clearing NewResult, so the next call waits for its own
                // frame's outcome.
                while (!SyncResponse.NewResult && SerialPortInst.IsOpen)
                {
                    Monitor.Wait(SyncResponse, PERIODIC_THREAD_CHECK);
                }
                SyncResponse.NewResult = false;
                if (SyncResponse.Result == SendResultEnum.ACKNOWLEDGED && SerialPortInst.IsOpen) return SendResultEnum.ACKNOWLEDGED;
                else return SendResultEnum.NO_RESPONSE;
            }
        }

        /// <summary>
        /// Runs on a timer thread when no ACK came in time: resends the same bytes and restarts the
        /// timer up to MAX_REPEATS times, then falls back to NOT_INITIALIZED and reports FAIL, so
        /// EstablishConnection is needed again. An expiry racing with an ACK finds READY and does
        /// nothing.
        /// </summary>
        private void TransmitTimeoutElapsed(object sender, ElapsedEventArgs e)
        {
            lock (StateMachineLock)
            {
                switch (TransmitState)
                {
                    case TSEnum.WAITING_FOR_RESET_ACK:
                    case TSEnum.WAITING_FOR_ACK:
                        if (TxRepeats < MAX_REPEATS)
                        {
                            EnqueueDataToTransmit(TxFrameBuffer);
                            TxRepeats++;
                            ResponseTimer.Start();
                        }
                        else
                        {
                            TransmitState = TSEnum.NOT_INITIALIZED;
                            MessageAcknowledgeEvent(SendResultEnum.FAIL);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Escapes a byte: the three reserved values become PREFIX_BYTE then their complement, e.g.
        /// 0xE9 becomes 0xED 0x16 and 0xED becomes 0xED 0x12; RemovePrefix reverses this.
        /// </summary>
        private void AddDataToList(List<byte> list, byte data)
        {
            switch (data)
            {
                case START_BYTE:
                case PREFIX_BYTE:
                case ASCII_START_BYTE:
                    list.Add(PREFIX_BYTE);
                    list.Add((byte)~data);
                    break;
                default: list.Add(data); break;
            }
        }

        /// <summary>
        /// The checksum covers both header bytes and the payload before escaping, and only the
        /// start byte is left unescaped. Example: a 300-byte payload (0x012C) with counter 0x40
        /// gives header bytes 0x41 and 0x2C.
        /// </summary>
        private byte[] AssemblyMessageFrame(byte[] appData, byte messageCounter)
        {
            try
            {
                if (appData.Length > MAX_MESSAGE_LENGTH) throw new Exception("Too long message");
                // A zero length marks a control frame, so a data frame needs a payload.
                if (appData.Length == 0) throw new Exception("Empty message");
                CyclicRedundancyCheck crc = new CyclicRedundancyCheck(CRC_SEED);
                List<byte> data = new List<byte>(appData.Length + FRAME_OVERHEAD);
                data.Add(START_BYTE);
                byte headerByte = (byte)(appData.Length >> 8);
                headerByte |= messageCounter;
                crc.ProcessByte(headerByte);
                AddDataToList(data, headerByte);
                headerByte = (byte)(appData.Length & 0x00FF);
                crc.ProcessByte(headerByte);
                AddDataToList(data, headerByte);
                for (int cnt = 0; cnt < appData.Length; cnt++)
                {
                    crc.ProcessByte(appData[cnt]);
                    AddDataToList(data, appData[cnt]);
                }
                AddDataToList(data, crc.LastCrc);
                return data.ToArray();
            }
            catch(Exception ex)
            {
                throw new Exception("Error Processing message", ex);
            }
        }

        /// <summary>
        /// Zero-length control frame with first header byte 0x80, which ProcessValidMessage
        /// recognizes as a reset.
        /// </summary>
        private byte[] AssemblyResetFrame()
        {
            {
                List<byte> data = new List<byte>(FRAME_OVERHEAD);
                CyclicRedundancyCheck crc = new CyclicRedundancyCheck(CRC_SEED);
                data.Add(START_BYTE);
                crc.ProcessByte(RESET_MASK);
                AddDataToList(data, RESET_MASK);
                crc.ProcessByte(0x00);
                AddDataToList(data, 0x00);
                AddDataToList(data, crc.LastCrc);
                return data.ToArray();
            }
        }

        /// <summary>
        /// Zero-length control frame whose first header byte is the frame number being
        /// acknowledged, 0 or 0x40; a reset is acknowledged with 0.
        /// </summary>
        private byte[] AssemblyAckFrame(byte messageCounter)
        {
            {
                List<byte> data = new List<byte>(FRAME_OVERHEAD);
                CyclicRedundancyCheck crc = new CyclicRedundancyCheck(CRC_SEED);
                data.Add(START_BYTE);
                crc.ProcessByte(messageCounter);
                AddDataToList(data, messageCounter);
                crc.ProcessByte(0x00);
                AddDataToList(data, 0x00);
                AddDataToList(data, crc.LastCrc);
                return data.ToArray();
            }
        }

        /// <summary>
        /// Runs on the receive message queue thread and raises FrameReceived outside the queue
        /// lock; once the port is closed it stops, leaving remaining payloads undelivered.
        /// </summary>
        private void RxMessageQueueThreadStart()
        {
            do
            {
                byte[] received;
                lock (RxMessageQueue)
                {
                    while(RxMessageQueue.Count == 0 && SerialPortInst.IsOpen) Monitor.Wait(RxMessageQueue, PERIODIC_THREAD_CHECK);
                }
                if (!SerialPortInst.IsOpen) break;
                lock (RxMessageQueue)
                {
                    // Another dispatcher or ClosePort may have emptied the queue since the wait.
                    if (RxMessageQueue.Count == 0) continue;
                    received = RxMessageQueue.Dequeue();
                }
                if (m_FrameReceived != null) m_FrameReceived(received);
            } while (true);
        }

        private void RxPollingThreadStart()
        {
            // Ends once the port closes; an escaping exception would end the process.
            while (SerialPortInst.IsOpen)
            {
                try
                {
                    // Hands data over only when bytes are waiting, otherwise sleeps 1 ms; port
                    // exceptions are swallowed so the loop re-checks IsOpen.
                    if (SerialPortInst.BytesToRead > 0)
                    {
                        SerialPortInst_DataReceived(SerialPortInst, null);
                        continue;
                    }
                }
                catch { }
                Thread.Sleep(1);
            }
        }

        private void EnqueueReceivedMessage(byte[] data)
        {
            lock (RxMessageQueue)
            {
                RxMessageQueue.Enqueue(data);
                Monitor.Pulse(RxMessageQueue);
            }
        }

        /// <summary>
        /// Handles a frame whose checksum matched, using RxBufferList (two header bytes, then
        /// payload) and RxMesageLength. Zero length means a control frame, a reset or an ACK;
        /// otherwise it is a data frame to acknowledge and, if new, queue.
        /// </summary>
        private void ProcessValidMessage()
        {
            lock (StateMachineLock)
            {
                if (RxMesageLength == 0)
                {
                    if (RxBufferList[0] == RESET_MASK)
                    {
                        switch (TransmitState)
                        {
                            case TSEnum.READY:
                            case TSEnum.WAITING_FOR_ACK:
                                // A frame still awaiting its ACK is lost with the peer's reset.
                                if (TransmitState == TSEnum.WAITING_FOR_ACK) MessageAcknowledgeEvent(SendResultEnum.FAIL);
                                // Raised through BeginInvoke, one handler at a time as BeginInvoke
                                // takes a single target, so handlers do not run while
                                // StateMachineLock is held.
                                if (m_ConnectionReset != null) foreach (t_CommunicationResetDelegate handler in m_ConnectionReset.GetInvocationList()) handler.BeginInvoke(new AsyncCallback(ConnectionResetAsyncResult),null);
                                break;
                            // A reset arriving before this side's own reset is acknowledged
                            // completes it as if acknowledged.
                            case TSEnum.NOT_INITIALIZED:
                            case TSEnum.WAITING_FOR_RESET_ACK:
                                MessageAcknowledgeEvent(SendResultEnum.ACKNOWLEDGED);
                                if (m_ConnectionEstablished != null) foreach (t_CommunicationEstablishedDelegate handler in m_ConnectionEstablished.GetInvocationList()) handler.BeginInvoke(new AsyncCallback(ConnectionEstablishedAsyncResult), null);
                                break;
                        }
                        // Whatever the previous state, any pending frame or reset is abandoned and
                        // the link ends READY.
                        ResponseTimer.Stop();
                        EnqueueDataToTransmit(AssemblyAckFrame(0));
                        // Numbering restarts on both sides: after the ACK with 0, both counters
                        // toggle to 0x40, the number the first data frame in each direction then
                        // carries.
                        RxFrameCounter = 0;
                        TxFrameCounter = 0;
                        IncrementFrameNumber(ref RxFrameCounter);
                        IncrementFrameNumber(ref TxFrameCounter);
                        TransmitState = TSEnum.READY;
                    }
                    else if (RxBufferList[0] == TxFrameCounter)//oczekiwany ack
                    {
                        // An ACK whose number differs from TxFrameCounter, or one arriving in
                        // READY, is ignored, so a duplicate ACK for an already acknowledged frame
                        // changes nothing. A reset ACK moves both counters to 0x40; a data ACK
                        // moves only the transmit counter.
                        switch (TransmitState)
                        {
                            case TSEnum.WAITING_FOR_RESET_ACK:
                                ResponseTimer.Stop();
                                IncrementFrameNumber(ref RxFrameCounter);
                                IncrementFrameNumber(ref TxFrameCounter);
                                TransmitState = TSEnum.READY;
                                MessageAcknowledgeEvent(SendResultEnum.ACKNOWLEDGED);
                                break;
                            case TSEnum.WAITING_FOR_ACK:
                                ResponseTimer.Stop();
                                IncrementFrameNumber(ref TxFrameCounter);
                                TransmitState = TSEnum.READY;
                                MessageAcknowledgeEvent(SendResultEnum.ACKNOWLEDGED);
                                break;
                        }
                    }
                }
                else
                {
                    // Data frames count only once the link is READY or WAITING_FOR_ACK. Each is
                    // acknowledged with its own frame bit even when repeated, but only one whose
                    // bit equals RxFrameCounter is queued. Example: expecting 0x40, a frame with
                    // 0x40 is queued and the expectation becomes 0; if that ACK is lost and the
                    // peer resends 0x40, it is acknowledged again but not queued twice.
                    switch (TransmitState)
                    {
                        case TSEnum.READY:
                        case TSEnum.WAITING_FOR_ACK:
                            EnqueueDataToTransmit(AssemblyAckFrame((byte)(RxBufferList[0] & FRAME_NUMBER_MASK)));
                            if ((RxBufferList[0] & FRAME_NUMBER_MASK) == RxFrameCounter)
                            {
                                IncrementFrameNumber(ref RxFrameCounter);
                                // Strips the two header bytes so only the payload is queued; the
                                // checksum byte never enters the buffer.
                                RxBufferList.RemoveRange(0, FRAME_HEADER_LENGTH);
                                EnqueueReceivedMessage(RxBufferList.ToArray());
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads every byte available now and feeds them one at a time to the receive state
        /// machine; e is null when called from the polling thread and is not used. Any read or
        /// processing exception closes the port, which also ends the dispatch threads.
        /// </summary>
        private void SerialPortInst_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                byte[] data = new byte[SerialPortInst.BytesToRead];
                SerialPortInst.Read(data, 0, data.Length);
                foreach (byte receivedByte in data)
                {
                    RemovePrefix(receivedByte);
                }
            }
            catch
            {
                try
                {
                    if (SerialPortInst.IsOpen)ClosePort();
                }
                catch { }
            }
        }

        /// <summary>
        /// A start byte always restarts a frame, even mid-frame; a prefix marks the next byte for
        /// complementing before it is passed on, and two prefixes in a row abandon the current
        /// frame.
        /// </summary>
        private void RemovePrefix(byte data)
        {
            switch (data)
            {
                case START_BYTE:
                    ReceiveState = RSEnum.HEADER_1ST_BYTE;
                    PrefixDetected = false;
                    break;
                case PREFIX_BYTE:
                    if (PrefixDetected)
                    {
                        ReceiveState = RSEnum.WAITING_FOR_START_BYTE;
                        break;
                    }
                    PrefixDetected = true;
                    break;
                default :
                    if (PrefixDetected)
                    {
                        data = (byte)~data;
                        PrefixDetected = false;
                    }
                    RemoveFrameItemsAndCheckCrc(data);
                    break;
            }
        }

        /// <summary>
        /// Fed unescaped bytes: collects the two header bytes and the payload in RxBufferList, then
        /// treats the next byte as the checksum. Bytes arriving in WAITING_FOR_START_BYTE are
        /// dropped.
        /// </summary>
        private void RemoveFrameItemsAndCheckCrc(byte data)
        {
            switch (ReceiveState)
            {
                case RSEnum.HEADER_1ST_BYTE:
                    RxBufferList.Clear();
                    RxBufferList.Add(data);
                    ReceiveState = RSEnum.HEADER_2ND_BYTE;
                    break;
                case RSEnum.HEADER_2ND_BYTE:
                    RxBufferList.Add(data);
                    // The 12-bit length is the first header byte's low nibble followed by the
                    // second byte, so 0x41, 0x2C gives 0x12C = 300, with the frame and reset bits
                    // masked off; zero goes straight to the checksum.
                    RxMesageLength = (RxBufferList[0] & LENGTH_MASK) << 8;
                    RxMesageLength += data;
                    if (RxMesageLength == 0) ReceiveState = RSEnum.CRC;
                    else if (RxMesageLength <= MAX_MESSAGE_LENGTH)ReceiveState = RSEnum.DATA;
                    else ReceiveState = RSEnum.WAITING_FOR_START_BYTE;                    
                    break;
                case RSEnum.DATA:
                    RxBufferList.Add(data);
                    // Switches once header and payload are buffered, e.g. 302 entries for a
                    // 300-byte payload.
                    if (RxBufferList.Count >= RxMesageLength + FRAME_HEADER_LENGTH) ReceiveState = RSEnum.CRC;
                    break;
                case RSEnum.CRC:
                    {
                        // Recomputes the checksum from the seed over header and payload as
                        // received; a mismatch drops the frame without a reply, leaving the sender
                        // to resend on timeout. Either way the next frame starts at a start byte.
                        CyclicRedundancyCheck crc = new CyclicRedundancyCheck(CRC_SEED);
                        byte checksum = crc.ProcessBlockOfData(RxBufferList.ToArray());
                        if (checksum == data)ProcessValidMessage();
                        ReceiveState = RSEnum.WAITING_FOR_START_BYTE;
                    }
                    break;
            }
        }
    }
}
