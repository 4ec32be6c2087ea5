/*
 * Tests a static message-loop class. Run pumps its thread's queue, raises Idle and returns after
 * Exit. OnThreadException reaches only subscribed handlers, passing the current thread as sender.
 * Without an entry assembly, ExecutablePath and StartupPath come from the process's main module.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Syromex.Multimedia.Converter;
using Xunit;

namespace TunesGoSevice.Tests
{
    public class SimpleApplicationTests
    {
        /// <summary>Run can end only once in a process, so the whole loop is one test.</summary>
        [Fact]
        public void RunHandlesMessagesRaisesIdleAndReturnsAfterExit()
        {
            ManualResetEventSlim idle = new ManualResetEventSlim();
            int loopThreadId = 0;
            EventHandler onIdle = (sender, e) =>
            {
                // The native id is read on the loop thread itself, so the test can post to that
                // thread's queue.
                loopThreadId = NativeMethods.GetCurrentThreadId();
                idle.Set();
            };
            SimpleApplication.Idle += onIdle;
            // Run blocks, so it gets its own thread and the test thread stays free to post
            // messages and call Exit.
            Thread loop = new Thread(SimpleApplication.Run);
            loop.Start();
            Assert.True(idle.Wait(5000));

            // Idle comes again only once the posted message has been taken off the queue.
            idle.Reset();
            Assert.True(NativeMethods.PostThreadMessage(loopThreadId, 0x400, 0, 0));
            Assert.True(idle.Wait(5000));

            SimpleApplication.Exit();
            // The timeout turns a loop that never returns into a failure instead of a hang.
            Assert.True(loop.Join(5000));
            SimpleApplication.Idle -= onIdle;
        }

        [Fact]
        public void OnThreadExceptionReachesOnlyAnAddedHandler()
        {
            Exception error = new InvalidOperationException();
            int calls = 0;
            ThreadExceptionEventHandler handler = (sender, e) =>
            {
                calls++;
                Assert.Same(Thread.CurrentThread, sender);
                Assert.Same(error, e.Exception);
            };
            SimpleApplication.ThreadException += handler;
            SimpleApplication.OnThreadException(error);
            SimpleApplication.ThreadException -= handler;
            // After the handler is removed, this second call must leave the count at one.
            SimpleApplication.OnThreadException(error);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void WithoutAnEntryAssemblyThePathsNameTheProcessExecutable()
        {
            // This guards the precondition that the test host has no entry assembly.
            Assert.Null(Assembly.GetEntryAssembly());
            string executable = Process.GetCurrentProcess().MainModule.FileName;
            Assert.Equal(executable, SimpleApplication.ExecutablePath);
            Assert.Equal(Path.GetDirectoryName(executable), SimpleApplication.StartupPath);
        }
    }
}
