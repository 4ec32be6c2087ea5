using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace TunesGoSevice.Tests
{
    /// <summary>
    /// Ticks the watcher as its timer does, with the real registry, xterm as the player and the
    /// companion stand-in iMusic.exe beside TunesGoSevice.exe.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string KeyName = @"SOFTWARE\Elvador\iMusic";

        private readonly List<Process> started = new List<Process>();

        private static void SetSetting(object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyName))
            {
                key.SetValue("RunWithiTunes", value, kind);
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }

        private static Process[] Companions()
        {
            return Process.GetProcessesByName("iMusic");
        }

        /// <summary>
        /// Two timer ticks, as a tick acts on what the one before saw, then the companions that run
        /// once a started one could show.
        /// </summary>
        private static Process[] Tick()
        {
            Program.MonitoriTunes();
            Program.MonitoriTunes();
            Thread.Sleep(1000);
            return Companions();
        }

        private Process Start(string fileName, string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
            started.Add(process);
            return process;
        }

        private Process OpenPlayer()
        {
            Process player = Start("xterm", "-class iTunes -T iTunes");
            WaitFor(Program.iTunesisRuning);
            return player;
        }

        private static void End(Process process)
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>Ends the processes of the test and the companions it caused, then the session.</summary>
        public void Dispose()
        {
            foreach (Process process in started.Concat(Companions()))
            {
                End(process);
            }
            WaitFor(() => !Program.iTunesisRuning() && Companions().Length == 0);
            Program.MonitoriTunes();
        }

        [Fact]
        public void StartsTheCompanionOncePerPlayerSession()
        {
            SetSetting(1, RegistryValueKind.DWord);
            Process player = OpenPlayer();
            Process companion = Assert.Single(Tick());
            string commandLine = File.ReadAllText("/proc/" + companion.Id + "/cmdline");
            Assert.EndsWith("iMusic.exe\0RunWithiTunes\0OpenRunWithiTunes\0", commandLine);

            End(companion);
            WaitFor(() => Companions().Length == 0);
            Assert.Empty(Tick());

            End(player);
            WaitFor(() => !Program.iTunesisRuning());
            Assert.Empty(Tick());
            OpenPlayer();
            Assert.Single(Tick());
        }

        [Fact]
        public void TheSettingAllowsTheStartOnlyWhenItIsNotADwordZero()
        {
            OpenPlayer();
            SetSetting(0, RegistryValueKind.DWord);
            Assert.Empty(Tick());

            SetSetting("0", RegistryValueKind.String);
            Assert.Single(Tick());

            // A missing key allows it too, in a new session.
            Dispose();
            using (RegistryKey software = Registry.LocalMachine.CreateSubKey("SOFTWARE"))
            {
                software.DeleteSubKeyTree(@"Elvador\iMusic", false);
            }
            OpenPlayer();
            Assert.Single(Tick());
        }

        [Fact]
        public void ACompanionStartedByHandIsNotStartedAgain()
        {
            SetSetting(1, RegistryValueKind.DWord);
            string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            Process companion = Start(Path.Combine(folder, "iMusic.exe"), "");
            WaitFor(() => Companions().Length == 1);
            Tick();

            OpenPlayer();
            Assert.Equal(companion.Id, Assert.Single(Tick()).Id);

            // It counted as this session's start, so closing it while the player runs starts none.
            End(companion);
            WaitFor(() => Companions().Length == 0);
            Assert.Empty(Tick());
        }
    }
}
