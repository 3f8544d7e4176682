using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace EventLogQueryTool.Tests
{
    internal static class TestEventLog
    {
        /// <summary>
        /// Points Mono's classic EventLog at a new folder, then writes a startup event into System
        /// and an application error into Application, both timed now.
        /// </summary>
        public static void Write()
        {
            string folder = Path.Combine(Path.GetTempPath(), "EventLogQueryTool.Tests", Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            EventLog.CreateEventSource("Microsoft-Windows-Kernel-Boot", "System");
            EventLog.WriteEntry("Microsoft-Windows-Kernel-Boot", "操作系统已启动。", EventLogEntryType.Information, 12);
            EventLog.WriteEntry("Application Error", "错误应用程序名称: test.exe", EventLogEntryType.Error, 1000);
        }

        private static readonly BlockingCollection<Action> UiWork = StartUiThread();

        /// <summary>
        /// Under Mono, a thread after the first that made a control never gets MainForm's await
        /// continuations, so every form test runs on one STA thread kept for them.
        /// </summary>
        private static BlockingCollection<Action> StartUiThread()
        {
            var work = new BlockingCollection<Action>();
            var thread = new Thread(() =>
            {
                foreach (var action in work.GetConsumingEnumerable())
                    action();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return work;
        }

        /// <summary>
        /// Runs a test body on the UI thread and rethrows what it threw.
        /// </summary>
        public static void RunOnStaThread(Action body)
        {
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                UiWork.Add(() =>
                {
                    try { body(); }
                    catch (Exception ex) { error = ex; }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                throw new Exception("The test body failed on the UI thread.", error);
        }

        public static void PumpUntil(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("The condition was not met within 30 seconds.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
