/*
 * Tests that drive SessionSwitchDetector without a real session change. Switch invokes its private
 * handler through reflection, and Member reads its private state. Because the detector does its
 * work on its own thread, every check polls with WaitFor instead of asserting at once. The
 * configured commands are /bin/sh one-liners that append to a file, so the order of its lines
 * shows the order in which items ran. Exit sits in finally so the thread is stopped even when an
 * assertion fails.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;
using static LockAndExecute.Tests.TestEnvironment;

namespace LockAndExecute.Tests
{
    public class SessionSwitchDetectorTests
    {
        // As WindowMain joins them: Load, then a detector on that configuration, then StartThread.
        private static SessionSwitchDetector Start(ConfigurationManager config)
        {
            SessionSwitchDetector detector = new SessionSwitchDetector(config);
            detector.StartThread();
            // A non-null ExecutionItems shows the thread has loaded its items, so no switch is
            // sent before the detector can act on it.
            WaitFor(() => Member(detector, "ExecutionItems") != null);
            return detector;
        }

        private static void Exit(SessionSwitchDetector detector)
        {
            detector.ExitThread();
            // Asserts the thread really ends after ExitThread, within 30 seconds.
            Assert.True(((Thread)Member(detector, "DetectThread")).Join(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void SwitchRunsThatTriggersExecutablesInOrderWithExpandedArguments()
        {
            string output = Path.Combine(UseFreshFolder(), "out.txt");
            // The first lock command sleeps, yet the expected output puts "first" before "second".
            // So each lock item runs in file order and is waited for, and the missing program
            // between them does not stop the later one.
            WriteConfiguration(
                Shell(SessionSwitchReason.SessionLock, "sleep 0.5; echo first %trigger% %user% %date-yyyy% %unknown% >> " + output),
                Executable("/no/such/program", "", SessionSwitchReason.SessionLock),
                Shell(SessionSwitchReason.SessionUnlock, "echo unlock >> " + output),
                Shell(SessionSwitchReason.SessionLock, "echo second >> " + output));
            SessionSwitchDetector detector = Start(ConfigurationManager.Load());
            try
            {
                Switch(detector, SessionSwitchReason.SessionUnlock);
                // Waiting for the unlock line before sending the lock switch fixes which line
                // comes first in the file.
                WaitFor(() => ReadLines(output).Length == 1);
                Switch(detector, SessionSwitchReason.SessionLock);
                WaitFor(() => ReadLines(output).Length >= 3);

                // Expected expansion: %trigger% becomes the reason name, %user% the user name,
                // %date-yyyy% the current year, and an unknown token stays as written, for example
                // "first SessionLock <user> <year> %unknown%".
                string first = "first SessionLock " + Environment.UserName + " " + DateTime.Now.ToString("yyyy") + " %unknown%";
                Assert.Equal(new[] { "unlock", first, "second" }, ReadLines(output));
            }
            finally
            {
                Exit(detector);
            }
        }

        [Fact]
        public void PauseResumeReloadAndExit()
        {
            string output = Path.Combine(UseFreshFolder(), "out.txt");
            WriteConfiguration(Shell(SessionSwitchReason.SessionLock, "echo lock >> " + output));
            ConfigurationManager config = ConfigurationManager.Load();
            SessionSwitchDetector detector = Start(config);
            try
            {
                detector.PauseThread();
                WaitFor(() => (bool)Member(detector, "IsPaused"));
                // This switch arrives while paused, and the final expected output has no line for
                // it.
                Switch(detector, SessionSwitchReason.SessionLock);

                detector.ResumeThread();
                WaitFor(() => !(bool)Member(detector, "IsPaused"));
                Switch(detector, SessionSwitchReason.SessionLock);
                WaitFor(() => ReadLines(output).Length >= 1);

                WriteConfiguration(
                    Shell(SessionSwitchReason.SessionLock, "echo lock >> " + output),
                    Shell(SessionSwitchReason.SessionLock, "echo added >> " + output));
                // The old list reference is kept so the wait below can see the detector swap in a
                // new list object.
                object before = Member(detector, "ExecutionItems");
                // The shared configuration is reloaded first, so the detector's ReloadData builds
                // its list from the rewritten file.
                config.Reload();
                detector.ReloadData();
                WaitFor(() => Member(detector, "ExecutionItems") != before);
                Switch(detector, SessionSwitchReason.SessionLock);
                WaitFor(() => ReadLines(output).Length >= 3);

                Assert.Equal(new[] { "lock", "lock", "added" }, ReadLines(output));
            }
            finally
            {
                Exit(detector);
            }
        }
    }
}
