/*
 * Tests a serial link layer and a guarded connection by opening them on a pseudo-terminal and
 * playing the remote side on its master end. Each test reads the exact bytes the link writes, then
 * writes replies or faulty frames back. Calls that block until the peer answers run on their own
 * threads, so the test thread stays free to answer them. Every LinkLayerTests instance starts from
 * a link that has finished its reset handshake in the constructor. The asserted wire bytes show
 * stuffing, CRC rejection, duplicate suppression, retries, refused overlapping calls and peer
 * resets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GuardedSC;
using SerialLinkLayer;
using Xunit;

namespace Testing_UserInterface.Tests
{
    /// <summary>The link layer on a pseudo-terminal whose other side the test plays byte by byte.</summary>
    public class LinkLayerTests : IDisposable
    {
        /// <summary>
        /// Internal so the guarded-connection tests reuse the same handshake: the link writes Reset
        /// when it connects and the test answers with ResetAck, while Ack40 answers the frame the
        /// tests see numbered 0x40.
        /// </summary>
        internal static readonly byte[] Reset = { 0xE9, 0x80, 0x00, 0xAE };
        internal static readonly byte[] ResetAck = { 0xE9, 0x00, 0x00, 0x81 };
        internal static readonly byte[] Ack40 = { 0xE9, 0x40, 0x00, 0x1A };

        readonly PseudoTerminal line = new PseudoTerminal();
        readonly SerialDataLinkLayer link = new SerialDataLinkLayer();
        readonly List<byte[]> delivered = new List<byte[]>();

        public LinkLayerTests()
        {
            // The list is locked both here and where the tests read it, because the handler and
            // the test may run on different threads.
            link.FrameReceived += data => { lock (delivered) delivered.Add(data); };
            Assert.Equal(SerialDataLinkLayer.OpenResultEnum.SUCCESS, link.OpenPort(line.SlavePath, 19200, SerialDataLinkLayer.ParityEnum.NONE));
            // EstablishConnection blocks until the reset is answered, so it runs elsewhere while
            // this thread reads the Reset and writes the ResetAck; Result then waits for its
            // outcome.
            Task<bool> established = OnOwnThread(link.EstablishConnection);
            Assert.Equal(Reset, line.Read(100));
            line.Write(ResetAck);
            Assert.True(established.Result);
        }

        /// <summary>Runs a blocking call on a thread of its own, so the timers keep the pool.</summary>
        internal static Task<T> OnOwnThread<T>(Func<T> call)
        {
            return Task.Factory.StartNew(call, TaskCreationOptions.LongRunning);
        }

        public void Dispose()
        {
            // Closes the link before the pseudo-terminal's descriptors are closed.
            link.ClosePort();
            line.Dispose();
        }

        [Fact]
        public async Task StartPrefixAndColonBytesAreStuffed()
        {
            Task<SerialDataLinkLayer.SendResultEnum> sent = OnOwnThread(() => link.SendFrame(new byte[] { 0xE9, 0xED, 0x3A, 0x41 }));

            // Each of 0xE9, 0xED and 0x3A goes out as 0xED followed by 0x16, 0x12 or 0xC5, while
            // 0x41 passes unchanged, so 0xE9 appears only as the frame's first byte.
            Assert.Equal(new byte[] { 0xE9, 0x40, 0x04, 0xED, 0x16, 0xED, 0x12, 0xED, 0xC5, 0x41, 0xE3 }, line.Read(100));
            line.Write(Ack40);
            Assert.Equal(SerialDataLinkLayer.SendResultEnum.ACKNOWLEDGED, await sent);
        }

        [Fact]
        public void BadCrcIsDroppedAndARepeatIsAcknowledgedButNotDelivered()
        {
            // DATA "hi" numbered 0x40; its CRC is 0xE9, stuffed.
            byte[] frame = { 0xE9, 0x40, 0x04, 0x00, 0x00, 0x68, 0x69, 0xED, 0x16 };

            // This is the same frame, but its last byte is 0x00 in place of the stuffed CRC; the
            // link must stay silent, and Read returns empty only after a full second with no first
            // byte.
            line.Write(0xE9, 0x40, 0x04, 0x00, 0x00, 0x68, 0x69, 0x00);
            Assert.Empty(line.Read(100));
            line.Write(frame);
            Assert.Equal(Ack40, line.Read(100));
            // A second copy with the same number 0x40 is acknowledged again but must not be
            // delivered twice.
            line.Write(frame);
            Assert.Equal(Ack40, line.Read(300));

            lock (delivered)
            {
                // The delivered data is the bytes between the third byte and the CRC, here 00 00
                // 68 69.
                Assert.Equal(new byte[] { 0x00, 0x00, 0x68, 0x69 }, Assert.Single(delivered));
            }
        }

        [Fact]
        public async Task UnacknowledgedFrameGoesOutFourTimesThenReportsNoResponse()
        {
            Task<SerialDataLinkLayer.SendResultEnum> sent = OnOwnThread(() => link.SendFrame(new byte[] { 1, 0 }));

            // Read returns after 100 ms without bytes, so the loop keeps collecting repeats until
            // SendFrame gives up.
            List<byte> wire = new List<byte>(line.Read(100));
            while (!sent.IsCompleted) wire.AddRange(line.Read(100));
            // The payload 1, 0 holds no 0xE9 and stuffing keeps it out of the rest of the frame,
            // so four 0xE9 bytes mean the first transmission and three repeats.
            Assert.Equal(4, wire.Count(b => b == 0xE9));
            Assert.Equal(SerialDataLinkLayer.SendResultEnum.NO_RESPONSE, await sent);
        }

        [Fact]
        public async Task CallsRefusedWhileAFrameAwaitsItsAckLeaveTheAckToItsSender()
        {
            Task<SerialDataLinkLayer.SendResultEnum> sent = OnOwnThread(() => link.SendFrame(new byte[] { 1, 0 }));
            line.Read(100);

            // Both calls run on the test thread and return at once while SendFrame waits for its
            // ACK: the asynchronous send reports FAIL and the connect reports false.
            Assert.Equal(SerialDataLinkLayer.SendResultEnum.FAIL, link.SendFrameAsynchronously(new byte[] { 1, 0 }));
            Assert.False(link.EstablishConnection());
            line.Write(Ack40);

            // Racing a one-second delay shows the ACK still reaches the waiting SendFrame and ends
            // it.
            Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(1000)));
            Assert.Equal(SerialDataLinkLayer.SendResultEnum.ACKNOWLEDGED, await sent);
        }

        [Fact]
        public async Task PeerResetFailsTheWaitingSendAndReachesEveryResetHandler()
        {
            int resets = 0;
            // Two handlers each count with Interlocked, since they may run off the test thread.
            link.ConnectionReset += () => Interlocked.Increment(ref resets);
            link.ConnectionReset += () => Interlocked.Increment(ref resets);
            Task<SerialDataLinkLayer.SendResultEnum> sent = OnOwnThread(() => link.SendFrame(new byte[] { 1, 0 }));
            line.Read(100);

            // The peer's own Reset arrives while the send is still waiting for its ACK.
            line.Write(Reset);

            Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(1000)));
            Assert.Equal(SerialDataLinkLayer.SendResultEnum.NO_RESPONSE, await sent);
            // Both handlers are called, and the port stays open after the reset.
            Assert.True(TestBase.WaitUntil(() => resets == 2, 1000));
            Assert.True(link.IsOpen);
        }
    }

    public class GuardedConnectionTests
    {
        [Fact]
        public async Task WatchdogRestartsAfterAnAsynchronousSendThatNoHandlerAwaits()
        {
            using (PseudoTerminal line = new PseudoTerminal())
            {
                GuardedSerialConnection connection = new GuardedSerialConnection(0, new byte[] { 1, 0 });
                // Opening runs the same reset handshake as the link layer, so it goes on its own
                // thread while the test answers.
                Task<GuardedSerialConnection.ConnectionResultEnum> opened = LinkLayerTests.OnOwnThread(() => connection.OpenPortConnection(line.SlavePath, 19200, GuardedSerialConnection.ParityEnum.NONE));
                Assert.Equal(LinkLayerTests.Reset, line.Read(100));
                line.Write(LinkLayerTests.ResetAck);
                Assert.Equal(GuardedSerialConnection.ConnectionResultEnum.ESTABLISHED, await opened);
                try
                {
                    // The watchdog starts with 300 before the send; nothing awaits the
                    // asynchronous send's result, yet the next frame read within a second must be
                    // the keep-alive, whose body 01 00 matches the second constructor argument.
                    connection.StartWatchdog(300);
                    Assert.Equal(GuardedSerialConnection.SendResultEnum.TRANSMITTED, connection.SendFrameAsynchronously(new byte[] { 0, 0, 0x41 }));
                    line.Read(100);
                    line.Write(LinkLayerTests.Ack40);

                    // The NOP keep-alive, numbered 0x00.
                    Assert.Equal(new byte[] { 0xE9, 0x00, 0x02, 0x01, 0x00 }, line.Read(100).Take(5));
                }
                finally
                {
                    // Placed in finally so the connection and its watchdog are closed even when an
                    // assertion fails.
                    connection.ClosePortConnection();
                }
            }
        }
    }
}
