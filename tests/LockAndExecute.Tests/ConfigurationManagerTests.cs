/*
 * Tests for ConfigurationManager, each starting from an empty configuration folder made by
 * UseFreshFolder. The first test checks that a first Load writes a default file and that a later
 * Load reads that file without rewriting it. The second checks that a file Load cannot read makes
 * Load throw and is left as it was. The third checks that items are grouped by trigger and that
 * Reload replaces them with the rewritten file's contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static LockAndExecute.Tests.TestEnvironment;

namespace LockAndExecute.Tests
{
    public class ConfigurationManagerTests
    {
        [Fact]
        public void FirstStartWritesTheDefaultConfiguration()
        {
            UseFreshFolder();

            ConfigurationManager config = ConfigurationManager.Load();

            string text = File.ReadAllText(ConfigurationManager.GetConfigurationFileName());
            // The default file is recognised by this header text, not by its exact layout.
            Assert.Contains("Lock and Load Configuration Settings", text);
            Assert.Equal(0, config.GetExecutionItemsCount());
            Assert.True(config.InteractiveMode);
            // With defaults, the log settings file sits beside the configuration file in the same
            // folder.
            Assert.Equal(Path.Combine(ConfigurationManager.GetConfigurationFolder(), "logging.xml"), config.LoggingPath);

            // The next start reads the default file instead of writing it again.
            DateTime written = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Setting the write time to a fixed old value lets the test tell whether the second
            // Load rewrote the file, because any write would move the time forward.
            File.SetLastWriteTimeUtc(ConfigurationManager.GetConfigurationFileName(), written);
            ConfigurationManager.Load();
            Assert.Equal(written, File.GetLastWriteTimeUtc(ConfigurationManager.GetConfigurationFileName()));
        }

        [Fact]
        public void ConfigurationThatCannotBeReadIsKeptAndItsErrorRaised()
        {
            UseFreshFolder();
            ConfigurationManager.SetupConfigurationDirectory();
            string fileName = ConfigurationManager.GetConfigurationFileName();
            // InteractiveMode holds "yes" rather than "true", and the test expects Load to fail on
            // it.
            string broken = "<ConfigurationManager><InteractiveMode>yes</InteractiveMode></ConfigurationManager>";
            File.WriteAllText(fileName, broken);

            Assert.ThrowsAny<Exception>(() => ConfigurationManager.Load());

            // The file must be unchanged, so a failed load must not fall back to writing the
            // defaults over the user's file.
            Assert.Equal(broken, File.ReadAllText(fileName));
        }

        [Fact]
        public void ConfiguredItemsLoadUnderTheirTriggersAndReload()
        {
            UseFreshFolder();
            WriteConfiguration(
                Executable("/bin/lock-one", "a", SessionSwitchReason.SessionLock),
                Executable("/bin/unlock", "b", SessionSwitchReason.SessionUnlock),
                Executable("/bin/lock-two", "c", SessionSwitchReason.SessionLock));

            ConfigurationManager config = ConfigurationManager.Load();

            Assert.Equal(3, config.GetExecutionItemsCount());
            Dictionary<SessionSwitchReason, List<Executable>> list;
            config.GetExecutionList(out list);
            // Three items under two triggers give two keys, and the SessionLock list keeps the
            // order of the file.
            Assert.Equal(2, list.Count);
            Assert.Equal(new[] { "/bin/lock-one", "/bin/lock-two" }, list[SessionSwitchReason.SessionLock].Select(e => e.FileName));
            Assert.Equal("b", list[SessionSwitchReason.SessionUnlock].Single().Arguments);

            WriteConfiguration(Executable("/bin/remote", "", SessionSwitchReason.RemoteConnect));
            // Reload runs on the same instance, and the checks below show the old SessionLock and
            // SessionUnlock entries are dropped, not merged with the new ones.
            config.Reload();

            Assert.Equal(1, config.GetExecutionItemsCount());
            config.GetExecutionList(out list);
            Assert.Equal("/bin/remote", list[SessionSwitchReason.RemoteConnect].Single().FileName);
            Assert.Single(list);
        }
    }
}
