using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using MMLayer;
using ModuleLibrary;
using Xunit;

namespace Testing_UserInterface.Tests
{
    public class ModuleTests : TestBase
    {
        const string Device = "HBUIEMULATOR0";
        static readonly string Program = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string ShippedMapping = Path.Combine(Program, "modules.conf");
        StandIn module;

        public override void Dispose()
        {
            base.Dispose();
            if (module != null) module.Dispose();
        }

        /// <summary>Starts the stand-in and a log, and connects the module with the shipped mapping.</summary>
        string Connect()
        {
            module = new StandIn();
            string log = StartTextLog(false);
            Init(ShippedMapping);
            return log;
        }

        [DllImport("libc")] static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        static string ReadLink(string path)
        {
            byte[] buffer = new byte[256];
            // readlink fills the buffer without a terminating zero and returns the byte count, or
            // a negative value when the path cannot be read as a link, which becomes null.
            int length = (int)readlink(path, buffer, (IntPtr)buffer.Length);
            return length < 0 ? null : Encoding.ASCII.GetString(buffer, 0, length);
        }

        [Fact]
        public void ScriptRunsToPassAgainstTheModule()
        {
            string log = Path.Combine(Program, "Testing_UserInterface.log");
            // The shipped script writes its log next to the program, so deleting it first ensures
            // the lines read come from this run.
            File.Delete(log);
            module = new StandIn();

            Assert.Equal(0, Run("mono", "Testing_UserInterface.exe", Program));

            Assert.Equal(new[] { ":UT0010000300", ":UT1000000300", ":UT1000000300", ":UT0100000300", ":UT0100000300", ":UORF0200", ":UOLF0200" }, module.Commands(7));
            string[] lines = File.ReadAllLines(log);
            // The statistics sit third from last and the result second from last, before the
            // runtime line.
            Assert.Contains("] Test statistics: 25 comment(s), 0 warning(s), 0 error(s).", lines[lines.Length - 3]);
            Assert.Equal("Test PASSED.", lines[lines.Length - 2]);
        }

        [Fact]
        public void InitConnectsTheModule()
        {
            string log = Connect();

            Assert.True(Module_UserInterface.State);
            Assert.Contains("] <Module_UserInterface> All modules connected. Module(s) count: 1.", File.ReadAllText(log));
        }

        [Fact]
        public void ButtonsOfOneModuleGoOutInOnePacket()
        {
            Connect();
            Module_UserInterface.Instance.PressButtons(Device, "B1,B3", 500);
            Module_UserInterface.Instance.HoldButtons(Device, "B2");
            Module_UserInterface.Instance.AbortButtons(Device, "B2 B1");

            // Each call's buttons go out in one command: after ":UT" comes one flag per button in
            // B1, B2, B3 order, then seven digits of duration. So B1,B3 for 500 ms gives
            // ":UT1010000500"; a hold sends 0099999 and an abort sends 0000000.
            Assert.Equal(new[] { ":UT1010000500", ":UT0100099999", ":UT1100000000" }, module.Commands(3));
        }

        [Fact]
        public void RingTurnsAndStops()
        {
            Connect();
            Module_UserInterface.Instance.RotateRing(Device, "RING", Module_UserInterface.Direction.LEFT, Module_UserInterface.Speed.SLOW, 25);
            Module_UserInterface.Instance.AbortRing(Device, "RING");

            // Ring commands carry L or R, a speed letter and a four-digit count; the abort sends
            // R, N and 0000 even after a left turn.
            Assert.Equal(new[] { ":UOLS0025", ":UORN0000" }, module.Commands(2));
        }

        [Fact]
        public void DeviceAndChannelWrappersReachTheModule()
        {
            Connect();
            DeviceUserInterface device = new DeviceUserInterface(Device);
            device.PressButtons("B2", 100);
            device.RotateRing("RING", Module_UserInterface.Direction.RIGHT, Module_UserInterface.Speed.NORMAL, 7);
            // The ref constructor builds the channel from an existing device object and the other
            // from the device name; both reach the same module.
            new ChannelUserInterface(ref device, "B3").PressButton(200);
            new ChannelUserInterface(Device, "RING").RotateRing(Module_UserInterface.Direction.LEFT, Module_UserInterface.Speed.FAST, 1);

            Assert.Equal(new[] { ":UT0100000100", ":UORN0007", ":UT0010000200", ":UOLF0001" }, module.Commands(4));
        }

        [Fact]
        public void ManagementLayerFindsActivatesAndSendsAsynchronously()
        {
            module = new StandIn();
            StartTextLog(false);
            ModuleManagementLayer layer = new ModuleManagementLayer();
            List<string> results = new List<string>();
            layer.AsyncSendResult += (index, result) => { lock (results) results.Add(index + ":" + result); };
            int found = 0;
            try
            {
                // FindModule blocks while it scans, so it runs on a new thread, where the scan
                // starts afresh.
                OnNewThread(() => found = layer.FindModule("userInterface", 19200));
                Assert.Equal(1, found);
                layer.ActivateFoundModules();
                layer.SendMessageAsynchronously(0, Encoding.ASCII.GetBytes(":UORN0001\r\n"));

                Assert.True(WaitUntil(() => { lock (results) return results.Count > 0; }, 2000));
                Assert.Equal("0:True", results[0]);
                Assert.Equal(new[] { ":UORN0001" }, module.Commands(1));
                // Closed here and again below, where nothing is left to close.
                layer.ClosePorts();
            }
            finally
            {
                layer.ClosePorts();
            }
        }

        [Fact]
        public void LostModuleCallsTheRegisteredDisconnectionHandler()
        {
            Connect();
            int disconnected = -1;
            Module_UserInterface.Instance.RegisterDisconnectionHandler(index => disconnected = index);

            module.Dispose();

            Assert.True(WaitUntil(() => disconnected != -1, 10000));
            Assert.Equal(0, disconnected);
        }

        [Fact]
        public void DeinitClosesThePortAndInitConnectsAgain()
        {
            module = new StandIn();
            StartTextLog(false);
            // The link is resolved to its device, and openOnPort counts this process's descriptors
            // that point at that device.
            string port = ReadLink(StandIn.Link);
            Func<int> openOnPort = () => Directory.GetFiles("/proc/self/fd").Count(fd => ReadLink(fd) == port);

            OnNewThread(() =>
            {
                Module_UserInterface.Init(ShippedMapping);
                // Init opens exactly one descriptor on the port, and Deinit closes it and clears
                // State.
                Assert.Equal(1, openOnPort());
                Module_UserInterface.Deinit();
                Assert.False(Module_UserInterface.State);
                Assert.Equal(0, openOnPort());
                // Same thread: the earlier scan's names are used again.
                Module_UserInterface.Init(ShippedMapping);
            });

            Module_UserInterface.Instance.PressButtons(Device, "B1", 10);
            Assert.Equal(new[] { ":UT1000000010" }, module.Commands(1));
        }

        [Fact]
        public void DuplicateButtonNamesAreSentOnce()
        {
            Connect();
            // Names are split on commas, semicolons and spaces and repeats are dropped, so B1 with
            // B3 gives flags 101; the ring abort is the second and last command, so nothing was
            // sent twice.
            Module_UserInterface.Instance.PressButtons(Device, "B1,B1; B3 B1", 300);
            Module_UserInterface.Instance.AbortRing(Device, "RING");

            Assert.Equal(new[] { ":UT1010000300", ":UORN0000" }, module.Commands(2));
        }

        [Fact]
        public void BadArgumentsAndNamesEndTheScriptAndSendNothing()
        {
            Connect();
            Module_UserInterface ui = Module_UserInterface.Instance;

            // 99999 is one over the allowed range and is the value a hold sends.
            AssertEndsScript("PressButtons: parameter 'duration' out of range. Allowed range: 0 - 99998 ms. Value: 99999 ms.", () => ui.PressButtons(Device, "B1", 99999));
            AssertEndsScript("RotateRing: parameter 'count' out of range. Allowed range: 0 - 9999. Value: 10000.", () => ui.RotateRing(Device, "RING", Module_UserInterface.Direction.RIGHT, Module_UserInterface.Speed.FAST, 10000));
            // An unknown channel among known ones fails the whole call, so B1 is not sent either.
            AssertEndsScript("(EE) <Module_UserInterface[" + Device + "]>", () => ui.PressButtons(Device, "B1,B9", 100));
            AssertEndsScript("Device 'NOPE' doesn't exist in mapping file!", () => new DeviceUserInterface("NOPE"));

            ui.AbortRing(Device, "RING");
            Assert.Equal(new[] { ":UORN0000" }, module.Commands(1));
        }

        [Fact]
        public void NoModuleFoundEndsTheScript()
        {
            StartTextLog(false);
            AssertEndsScript("<ModuleManagementLayer> No module found.", () => Init(ShippedMapping));
        }

        [Fact]
        public void ModuleNumberingWithAGapEndsTheScript()
        {
            // The only module is named userInterface1, with no userInterface0 before it; the
            // message lists each found port with its name.
            module = new StandIn("userInterface1");
            StartTextLog(false);
            AssertEndsScript("Modules are not successive. Modules found: " + StandIn.Link + ":userInterface1", () => Init(ShippedMapping));
        }

        [Fact]
        public void FewerModulesThanMappedEndsTheScript()
        {
            module = new StandIn();
            StartTextLog(false);
            string mapping = WriteMapping("Family userInterface\nDevice D\nB1 0 1\nB2 1 1\nEndDevice\nEndFamily\n");

            AssertEndsScript("Number of modules found not equal to expected count. Found: 1, expected: 2.", () => Init(mapping));

            // The failed Init leaves the found module's connection to its watchdog, which ends the
            // script once the module is gone; that is waited for, so no later log gets it.
            int errors = Log.GetErrorCount();
            module.Dispose();
            Assert.True(WaitUntil(() => Log.GetErrorCount() > errors, 10000));
            Thread.Sleep(500);
        }
    }
}
