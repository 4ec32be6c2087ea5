/*
 * Runs as a windowless background process that watches for one top-level window and starts a
 * companion executable while that window is open. Main starts a two-second timer and then blocks
 * in the Windows Forms message loop, which keeps the process alive. Each tick checks for the
 * window, reads a registry switch and launches the executable from this assembly's folder at most
 * once per session. A session ends only when neither the window nor the companion process is
 * found, which clears the latch so the next appearance of the window starts it again.
 */
using System;
using System.IO;
using System.Diagnostics;

using Microsoft.Win32;
using System.Reflection;
using System.Timers;
namespace TunesGoSevice
{
    static class Program
    {
        private const string regsubkeyName = @"SOFTWARE\Elvador\iMusic";
        private static System.Timers.Timer runTimer;
        private static bool iTunesRuning = false;

        private static bool TunesGoRuning = false;
        /// <summary>
        /// Latch set once the companion is started or seen; it blocks further launches until the
        /// window and the companion are both gone.
        /// </summary>
        private static bool TunesHasRun = false;

        private static bool hasRuning = false;

        private static long timeout = 0;

        private static string processName = "iMusic";
        private static string executableName = "iMusic.exe";

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {

            if (runTimer == null)
            {
                runTimer = new System.Timers.Timer();
                // Elapsed runs on a thread-pool thread, not on the thread inside Application.Run.
                runTimer.Interval = 2000;
                runTimer.Elapsed += new ElapsedEventHandler(runTimer_Elapsed);
                runTimer.Start();
            }
            System.Windows.Forms.Application.Run();
        }

        private static void runTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            MonitoriTunes();
        }

        public static void MonitoriTunes()
        {
            iTunesRuning = iTunesisRuning();
            try
            {


                // Short-circuit evaluation means the registry is read only while the window is
                // present. The launch also needs the latch to be clear and the previous tick's
                // check not to have seen the companion.
                if (iTunesRuning && TunesGoRunWithiTunes && TunesHasRun == false) { if (!TunesGoRuning) { LauchTunesGo(); } }

                TunesGoRuning = TunesGoHasLauch();
                //状态自启动判断
                if (TunesGoRuning) TunesHasRun = true;

                //状态重置判断
                iTunesRuning = iTunesisRuning();
                // Example: if the user closes the companion while the window stays open, the latch
                // stays set, and no relaunch happens until the window closes too.
                if (!(iTunesRuning || TunesGoRuning))
                {
                    TunesHasRun = false;
                }

            }
            catch (Exception e)
            {

                // Logging instead of rethrowing keeps later ticks running.
                Trace.WriteLine(e.ToString());
            }


        }

        public static bool iTunesisRuning()
        {
            IntPtr hwnd = IntPtr.Zero;
            try
            {
                // Any failure of the window lookup counts as not running.
                hwnd = WUL.Forms.Win32NativeMethods.FindWindow("iTunes", "iTunes");
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
            return hwnd != IntPtr.Zero;
        }

        private static bool TunesGoHasLauch()
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }

        private static bool TunesGoRunWithiTunes
        {

            get
            {
                // Read fresh on each access, so a change in the registry applies from the next
                // tick.
                return ReadRunWithiTunesFromReg() == 1;
            }
        }

        private static void LauchTunesGo()
        {
            string iTunesGoPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), executableName);

            if (File.Exists(iTunesGoPath))
            {
                // The latch is set right after starting, before the new process can show up in the
                // next tick's process check.
                Process.Start(iTunesGoPath, string.Format("RunWithiTunes {0} ", "OpenRunWithiTunes"));
                TunesHasRun = true;
            }

        }

        /// <summary>
        /// Defaults to 1 (enabled) when the key or the value is missing, the value is not a DWORD or
        /// reading it raises a SecurityException.
        /// </summary>
        private static int ReadRunWithiTunesFromReg()
        {
            int reg = 1;
            string regValue = "RunWithiTunes";
            object obj = null;
            RegistryValueKind kind;
            RegistryKey rklm = null;
            RegistryKey subKey = null;
            try
            {
                rklm = Registry.LocalMachine;
                subKey = rklm.OpenSubKey(regsubkeyName);
                obj = subKey == null ? null : subKey.GetValue(regValue);
                kind = obj == null ? RegistryValueKind.Unknown : subKey.GetValueKind(regValue);
                if (kind == RegistryValueKind.DWord)
                {
                    // A DWORD arrives boxed as an int, so ToString and Parse give back the same
                    // number. Exceptions other than SecurityException reach the catch in
                    // MonitoriTunes and skip that tick.
                    reg = int.Parse(obj.ToString());
                }
            }
            catch (System.Security.SecurityException e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
            }
            finally
            {
                if (rklm != null)
                {
                    rklm.Close();
                    rklm = null;
                }
                if (subKey != null)
                {
                    subKey.Close();
                    subKey = null;
                }
            }

            return reg;
        }
    }
}
