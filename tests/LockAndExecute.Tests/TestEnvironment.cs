/*
 * Helpers shared by the tests. They point the configuration folder at a new temporary directory
 * and build Executable elements. They also write the configuration file, poll for conditions, and
 * use reflection to reach private members of SessionSwitchDetector.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// The configuration folder comes from one environment variable of the process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LockAndExecute.Tests
{
    public static class TestEnvironment
    {
        // Under Mono, ApplicationData is $XDG_CONFIG_HOME: point it at a fresh folder.
        public static string UseFreshFolder()
        {
            // The GUID in "N" form gives each call its own folder, so no test sees another test's
            // files.
            string folder = Path.Combine(Path.GetTempPath(), "lockandload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            return folder;
        }

        public static XElement Shell(SessionSwitchReason trigger, string command)
        {
            // The command is wrapped in double quotes after -c, so commands passed here must not
            // contain double quotes of their own.
            return Executable("/bin/sh", "-c \"" + command + "\"", trigger);
        }

        public static XElement Executable(string fileName, string arguments, SessionSwitchReason trigger)
        {
            // Trigger is written as the enum's name, for example SessionLock, and every item built
            // here asks to be waited for.
            return new XElement("Executable",
                new XAttribute("FileName", fileName),
                new XAttribute("Arguments", arguments),
                new XAttribute("Trigger", trigger),
                new XAttribute("WaitToFinish", "true"));
        }

        public static void WriteConfiguration(params XElement[] executables)
        {
            ConfigurationManager.SetupConfigurationDirectory();
            // Writes the root element with ExecuteItemsArray and InteractiveMode set to true,
            // overwriting any earlier file in the current folder.
            new XElement("ConfigurationManager",
                new XElement("ExecuteItemsArray", executables),
                new XElement("InteractiveMode", "true")).Save(ConfigurationManager.GetConfigurationFileName());
        }

        public static string[] ReadLines(string path)
        {
            // A missing file counts as no lines, so waits can poll before the first command has
            // created it.
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Fails the test after 30 seconds, checking the condition every 20 ms until then.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out waiting");
                Thread.Sleep(20);
            }
        }

        // What Windows does: call the handler that the detector registers with SystemEvents.SessionSwitch.
        public static void Switch(SessionSwitchDetector detector, SessionSwitchReason reason)
        {
            // The sender is passed as null, with only the reason filled in the event arguments.
            typeof(SessionSwitchDetector).GetMethod("SwitchEventDetected", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(detector, new object[] { null, new SessionSwitchEventArgs(reason) });
        }

        public static object Member(SessionSwitchDetector detector, string name)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo field = typeof(SessionSwitchDetector).GetField(name, flags);
            // A field of that name is tried before a property, so one helper reads ExecutionItems,
            // DetectThread and IsPaused whichever kind each one is.
            return field != null ? field.GetValue(detector) : typeof(SessionSwitchDetector).GetProperty(name, flags).GetValue(detector);
        }
    }
}
