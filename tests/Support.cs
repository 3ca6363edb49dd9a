using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ModuleLibrary;
using ModuleLogger;
using Xunit;

// The logger and the module are process-wide singletons and the port is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testing_UserInterface.Tests
{
    /// <summary>
    /// Each test gets its own folder, and an end-script error throws instead of ending the process.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected static readonly ScriptLogger Log = ScriptLogger.Instance;
        public static readonly string Root = FindRoot();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "ui-tests", Guid.NewGuid().ToString("N"));

        static TestBase()
        {
            ScriptLogger.ApplicationMode = true;
        }

        protected TestBase()
        {
            Directory.CreateDirectory(Folder);
        }

        public virtual void Dispose()
        {
            Module_UserInterface.Deinit();
            Directory.Delete(Folder, true);
        }

        static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }

        protected string InFolder(string name)
        {
            return Path.Combine(Folder, name);
        }

        /// <summary>Starts a text log named "test" in the test's folder and returns its path.</summary>
        protected string StartTextLog(bool debugMode)
        {
            Log.StartNewLog(InFolder("test"), "test", debugMode);
            return InFolder("test.log");
        }

        protected string WriteMapping(string text)
        {
            File.WriteAllText(InFolder("modules.conf"), text);
            return InFolder("modules.conf");
        }

        /// <summary>Runs the action on a new thread, where a module scan starts afresh.</summary>
        public static void OnNewThread(Action action)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try { action(); }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            if (error != null) throw error;
        }

        /// <summary>Init with a fresh scan, as a new program would make it.</summary>
        protected static void Init(string mapFile)
        {
            OnNewThread(() => Module_UserInterface.Init(mapFile));
        }

        /// <summary>Asserts that the action ends the script with a message holding the text.</summary>
        protected static void AssertEndsScript(string text, Action action)
        {
            Exception e = Assert.ThrowsAny<Exception>(action);
            Assert.Contains(text, e.Message);
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        /// <summary>Runs a program to its end and returns its exit code.</summary>
        public static int Run(string file, string arguments, string folder)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments);
            info.UseShellExecute = false;
            info.WorkingDirectory = folder;
            using (Process process = Process.Start(info))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }

    /// <summary>
    /// The userInterface module stand-in (stubs/userinterface_module.py) on /dev/ttyUSB0, with the
    /// commands it printed.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public const string Link = "/dev/ttyUSB0";
        readonly Process process;
        readonly List<string> commands = new List<string>();

        public StandIn(string name = "userInterface0")
        {
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + Path.Combine(TestBase.Root, "stubs", "userinterface_module.py") + "\" " + name);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lock (commands) commands.Add(e.Data); };
            process.BeginOutputReadLine();
            Assert.True(TestBase.WaitUntil(() => File.Exists(Link), 10000), "The stand-in did not link " + Link + ".");
        }

        /// <summary>Waits for the stand-in to have printed count commands, and returns them all.</summary>
        public string[] Commands(int count)
        {
            TestBase.WaitUntil(() => { lock (commands) return commands.Count >= count; }, 5000);
            lock (commands) return commands.ToArray();
        }

        /// <summary>Stops the stand-in with SIGTERM, so that it removes its link.</summary>
        public void Dispose()
        {
            if (!process.HasExited)
            {
                TestBase.Run("kill", "-TERM " + process.Id, "/");
                process.WaitForExit();
            }
        }
    }

    /// <summary>A pseudo-terminal whose master side the test reads and writes.</summary>
    public sealed class PseudoTerminal : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int poll(ref PollFd fd, uint count, int timeout);
        [DllImport("libc")] static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buffer, IntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        readonly int master, slave;
        public readonly string SlavePath;

        public PseudoTerminal()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            grantpt(master);
            unlockpt(master);
            SlavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // Held open, so the master side stays readable while no port is open.
            slave = open(SlavePath, O_RDWR | O_NOCTTY);
        }

        public void Write(params byte[] data)
        {
            write(master, data, (IntPtr)data.Length);
        }

        /// <summary>
        /// Waits up to a second for a first byte, then returns it with all bytes that follow
        /// within the given time.
        /// </summary>
        public byte[] Read(int milliseconds)
        {
            List<byte> data = new List<byte>();
            byte[] buffer = new byte[4096];
            Stopwatch watch = Stopwatch.StartNew();
            int left;
            while ((left = (data.Count == 0 ? 1000 : milliseconds) - (int)watch.ElapsedMilliseconds) > 0)
            {
                PollFd fd = new PollFd { Fd = master, Events = 1 };
                if (poll(ref fd, 1, left) > 0)
                {
                    if (data.Count == 0) watch.Restart();
                    int count = (int)read(master, buffer, (IntPtr)buffer.Length);
                    for (int i = 0; i < count; i++) data.Add(buffer[i]);
                }
            }
            return data.ToArray();
        }

        public void Dispose()
        {
            close(slave);
            close(master);
        }
    }

    /// <summary>
    /// Logger runs that end with LogEndScriptSuccess, which ends the process; the tests start this
    /// assembly as a program for them: "text PATH" or "xml PATH".
    /// </summary>
    static class LoggerProgram
    {
        static void Main(string[] args)
        {
            ScriptLogger log = ScriptLogger.Instance;
            if (args[0] == "text")
            {
                log.StartNewLog(args[1], "logger", false);
            }
            else
            {
                log.StartNewLog(args[1], "logger", LogType.XML);
            }
            log.LogMessage(ScriptLogger.MsgSeverity.COMMENT, "a comment");
            log.LogMessage(ScriptLogger.MsgSeverity.PASS, "a pass");
            log.LogMessage(ScriptLogger.MsgSeverity.WARNING, "a warning");
            log.LogMessage(ScriptLogger.MsgSeverity.DEBUG_INFO, "a debug message");
            log.LogMessage(ScriptLogger.MsgSeverity.ERROR, "an error");
            log.LogEndScriptSuccess();
        }
    }
}
