/*
 * Runs a scripted user-interface test. It forces an en-US culture on the main thread, opens a log
 * named after the class, and initializes the module from a config file. It then drives one
 * emulated device through a fixed sequence of button presses and ring turns, pausing between
 * steps, before deinitializing and logging success.
 */
using System;
using System.Reflection;
using System.Threading;
using ModuleLogger;
using ModuleLibrary;
using System.Globalization;



namespace Testing_UserInterface_Script
{
    static class Testing_UserInterface
    {
        /// <summary>
        /// Number of times the whole press-and-rotate sequence runs; at 1 it runs once.
        /// </summary>
        const int LOOPS = 1;
        static ScriptLogger log = ScriptLogger.Instance;

        private static void Wait(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        private static string GetTestName()
        {
            // Keeps the text after the last dot of the declaring type's full name, so
            // "Testing_UserInterface_Script.Testing_UserInterface" yields "Testing_UserInterface".
            string fullName = MethodBase.GetCurrentMethod().DeclaringType.ToString();
            string[] nameParts = fullName.Split('.');

            return nameParts[nameParts.Length - 1];
        }


        public static void SetENLocale()
        {
            //Setting locale
            System.Globalization.CultureInfo ci;
            //Locale dependent functions of application must use this locale, because
            //there are incoherences with decimal separator ( "VgainMin": "-67,50" <--- the problem is here )
            ci = System.Globalization.CultureInfo.CreateSpecificCulture("en-us");
            // Only the calling thread's culture changes; other threads keep theirs.
            Thread.CurrentThread.CurrentCulture = ci;

        }

        static void Main(string[] args)
        {

            SetENLocale();

            log.StartNewLog(GetTestName(), GetTestName(), false);

            // Must precede creating the device and be matched by Deinit after the loop.
            Module_UserInterface.Init("modules.conf");

            log.LogMessage(ScriptLogger.MsgSeverity.INFO, "Module was successfully initialized!");

            DeviceUserInterface device = new DeviceUserInterface("HBUIEMULATOR0");
            log.LogMessage(ScriptLogger.MsgSeverity.INFO, "Device was successfully initialized!");

            for (int i = 0; i < LOOPS; i++)
            {
                device.PressButtons("B3", 300);
                Wait(1000);

                device.PressButtons("B1", 300);
                Wait(1000);

                device.PressButtons("B1", 300);
                Wait(1000);

                device.PressButtons("B2", 300);
                Wait(1000);

                device.PressButtons("B2", 300);
                Wait(1000);

                device.RotateRing("RING", Module_UserInterface.Direction.RIGHT, Module_UserInterface.Speed.FAST, 200);
                // Each step sleeps 1000 ms, except 2000 ms after the right turn.
                Wait(2000);

                device.RotateRing("RING", Module_UserInterface.Direction.LEFT, Module_UserInterface.Speed.FAST, 200);

            }


            Module_UserInterface.Deinit();

            log.LogEndScriptSuccess();
        }
    }
}
