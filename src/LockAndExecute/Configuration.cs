/*
 * Keeps the user's launch configuration: programs grouped by the session-switch reason that
 * triggers them, plus a logging path and an interactive flag, stored as XML in the per-user
 * application data folder. Load deserializes the file, or saves and returns a default
 * configuration when the file is absent. During deserialization the ExecuteItemsArray setter feeds
 * each element through AddExecutionItem, which files it under its Trigger. One lock object guards
 * the dictionary and the count across AddExecutionItem, GetExecutionList, Reload and Save, so
 * another thread always gets a consistent snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Microsoft.Win32;

namespace LockAndExecute
{
    /// <summary>
    /// XmlSerializer writes and expects a root element named ConfigurationManager, and builds
    /// instances through the public parameterless constructor.
    /// </summary>
    [XmlRoot("ConfigurationManager")]
    public class ConfigurationManager
    {
        /// <summary>
        /// The constructor runs for defaults and before deserialization, so a file that omits
        /// InteractiveMode keeps true and a file without items leaves a count of 0.
        /// </summary>
        public ConfigurationManager()
        {
            this.ExecutionListLock = new object();
            this.ExecutionItems = new Dictionary<SessionSwitchReason, List<Executable>>();
            this.ExecutionItemCount = 0;
            this.LoggingPath = "";

            this.InteractiveMode = true;
        }

        /// <summary>
        /// Files the executable under its Trigger, creating that reason's list on first use, then
        /// bumps the total; for example two SessionLock items and one SessionUnlock item give two
        /// keys and a count of 3. Duplicate entries are kept and run separately.
        /// </summary>
        public void AddExecutionItem(Executable executable)
        {
            lock (this.ExecutionListLock)
            {
                List<Executable> executableList;
                if (!this.ExecutionItems.TryGetValue(executable.Trigger, out executableList))
                {
                    executableList = new List<Executable>();
                    this.ExecutionItems.Add(executable.Trigger, executableList);
                }

                executableList.Add(executable);
                ++this.ExecutionItemCount;
            }
        }

        /// <summary>
        /// Copies the key-to-list map under the lock so the caller can enumerate it while items are
        /// being added; the List values are the same instances held here.
        /// </summary>
        public void GetExecutionList(out Dictionary<SessionSwitchReason, List<Executable>> executionList)
        {
            lock (this.ExecutionListLock)
            {
                executionList = new Dictionary<SessionSwitchReason, List<Executable>>(this.ExecutionItems);
            }
        }

        /// <summary>
        /// If Load throws, nothing here has been assigned yet and the previous lists stay in
        /// effect. InteractiveMode is not taken from the reloaded file.
        /// </summary>
        public void Reload()
        {
            lock (this.ExecutionListLock)
            {
                // Re-Load config
                ConfigurationManager config = Load();

                // Edit in place so we don't have to re-register anything
                this.ExecutionItems = config.ExecutionItems;
                this.ExecutionItemCount = config.ExecutionItemCount;

                this.LoggingPath = config.LoggingPath;
            }
        }

        /// <summary>
        /// On any failure the default is returned only when the file does not exist; otherwise the
        /// exception reaches the caller.
        /// </summary>
        public static ConfigurationManager Load()
        {
            XmlTextReader confReader = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ConfigurationManager));
                // These handlers are empty, so unknown attributes, nodes and elements in a
                // hand-edited file are passed over without being reported.
                serializer.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);
                serializer.UnknownNode += new XmlNodeEventHandler(serializer_UnknownNode);
                serializer.UnknownElement += new XmlElementEventHandler(serializer_UnknownElement);
                // FileShare.ReadWrite lets the file be read while an editor still has it open for
                // writing.
                FileStream fs = new FileStream(GetConfigurationFileName(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                confReader = new XmlTextReader(fs);
                // With no resolver, external resources such as DTDs are not fetched while reading.
                confReader.XmlResolver = null;

                // CanDeserialize checks the root element; a file with another root goes to the
                // throw below and then into the catch.
                if (serializer.CanDeserialize(confReader))
                {
                    return (ConfigurationManager)serializer.Deserialize(confReader);
                }

                throw new Exception("Can't deserialize");
            }
            catch (Exception)
            {
                // Only a missing file gets the default: a file that can't be read is the user's and is kept
                if (File.Exists(GetConfigurationFileName()))
                {
                    throw;
                }

                return CreateDefaultConfiguration();
            }
            finally
            {
                if (confReader != null)
                {
                    confReader.Close(); 
                }
            }
        }

        /// <summary>
        /// Creates the folder if needed and overwrites the file with a format description followed
        /// by the serialized settings, all under the lock so the lists cannot change mid-write.
        /// </summary>
        public void Save()
        {
            XmlTextWriter xmlWriter = null;
            try
            {
                lock (this.ExecutionListLock)
                {
                    SetupConfigurationDirectory();
                    XmlSerializer serializer = new XmlSerializer(typeof(ConfigurationManager));
                    // FileMode.Create truncates an existing file, so the whole document is
                    // rewritten each time.
                    FileStream file = new FileStream(GetConfigurationFileName(), FileMode.Create);
                    xmlWriter = new XmlTextWriter(file, Encoding.UTF8);
                    xmlWriter.Formatting = System.Xml.Formatting.Indented;
                    xmlWriter.Indentation = 4;

                    // Written before Serialize, so the description comment sits ahead of the root
                    // element.
                    WriteConfigurationDocumentation(xmlWriter);

                    serializer.Serialize(xmlWriter, this);
                }
            }
            
            catch (Exception)
            {

            }
            finally
            {
                if (xmlWriter != null)
                {
                    xmlWriter.Close(); 
                }
            }

        }

        // Xml Properties

        [XmlArray("ExecuteItemsArray")]
        [XmlArrayItem("Executable", typeof(Executable))]
        public Executable[] ExecuteItemsArray
        {
            // Flattens the per-trigger lists into one array for the serializer, so saved items
            // come out grouped by trigger rather than in their original file order.
            get
            {
                List<Executable> allLists = new List<Executable>();
                foreach(KeyValuePair<SessionSwitchReason, List<Executable>> kvp in this.ExecutionItems)
                {
                    allLists.AddRange(kvp.Value);
                }

                Executable[] executables = new Executable[allLists.Count];
                allLists.CopyTo(executables);
                return executables;
            }

            // Appends instead of replacing: assigning the same array twice doubles both the items
            // and the count.
            set 
            {
                foreach(Executable executable in value)
                {
                    AddExecutionItem(executable);                
                }
            }
        }

        /// <summary>
        /// A default configuration points this at the logging file in the configuration folder;
        /// Reload copies it over from the file.
        /// </summary>
        public string LoggingPath { get; set; }
        /// <summary>
        /// The main window reads this at startup to decide whether to create a tray icon.
        /// </summary>
        public bool InteractiveMode { get; set; }

        // Xml Serialization Interpretors

        private static void serializer_UnknownNode(object sender, XmlNodeEventArgs e)
        {
        }

        private static void serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
        }

        private static void serializer_UnknownElement(object sender, XmlElementEventArgs e)
        {
        }

        // Private ----------------

        private static ConfigurationManager CreateDefaultConfiguration()
        {
            // Saving right away means the next Load finds a file instead of building a default
            // again.
            ConfigurationManager config = new ConfigurationManager();  // All values are defaulted in c'tor
            config.LoggingPath = GetLoggingFileName();
            config.Save();
            return config;
        }

        /// <summary>
        /// Because Save writes this block every time, any comments a user typed into the file are
        /// replaced by it.
        /// </summary>
        private static void WriteConfigurationDocumentation(XmlTextWriter xmlWriter)
        {
            xmlWriter.WriteComment(@"Lock and Load Configuration Settings -
            <ExecuteItemsArray>
                <Executable 
                    FileName=""C:\Path\To\My\App.exe"" 
                    Arguments="""" 
                    Trigger=""SessionLock"" 
                    UseShellExecute=""false"" 
                    WaitToFinish=""false"" 
                    CreateWindow=""false"" />
            </ExecuteItemsArray>
            FileName - String - The file name to execute
            Arguments - String - Any arguments to pass to the executable
                The argument can have any of the following variables used which will be expanded during the launch -
                   '%trigger%' - This is replaced with the trigger name which initiatied this event, the values passed match the Trigger names
                   '%user%' - This is replaced with the currently active windows user
                   '%date%' or '%date-XXX' - This is replaced with the date and time, this value can be modified with the standard .net date/time formats and replace XXX- http://msdn.microsoft.com/en-us/library/az4se3k1(v=VS.90).aspx
            UseShellExecute - true/false
            WaitToFinish - true/false - Should Lock and Load wait until the executable is finished before moving on to the next executable?
            CreateWindow = true/false
            Trigger = One of the Following Values - 
                ConsoleConnect - A session has been connected from the console.
                ConsoleDisconnect - A session has been disconnected from the console.
                RemoteConnect - A session has been connected from a remote connection.
                RemoteDisconnect  - A session has been disconnected from a remote connection.
                SessionLogon - A user has logged on to a session.
                SessionLogoff  - A user has logged off from a session.
                SessionLock - A session has been locked.
                SessionUnlock - A session has been unlocked.
                SessionRemoteControl - A session has changed its status to or from remote controlled mode.

            <InteractiveMode>true</InteractiveMode>
            This is a Boolean value (true/false) if true a notification icon will be created to interact with Lock and Load.
            This value defaults to true.");
        }

        /// <summary>
        /// Lives under the per-user roaming ApplicationData folder.
        /// </summary>
        public static string GetConfigurationFolder()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "belvera\\LockAndLoad");
        }

        public static string GetConfigurationFileName()
        {
            return Path.Combine(GetConfigurationFolder(), "configuration.xml");
        }

        public static string GetLoggingFileName()
        {
            return Path.Combine(GetConfigurationFolder(), "logging.xml");
        }

        /// <summary>
        /// Called before Save and before the folder is opened in the shell, so both work on a first
        /// run.
        /// </summary>
        public static void SetupConfigurationDirectory()
        {
            if (!Directory.Exists(GetConfigurationFolder()))
            {
                Directory.CreateDirectory(GetConfigurationFolder());
            }
        }

        /// <summary>
        /// Read without the lock; it reflects additions since construction or since the last
        /// Reload.
        /// </summary>
        public int GetExecutionItemsCount()
        {
            return this.ExecutionItemCount;
        }

        /// <summary>
        /// Each trigger's list keeps insertion order, which is the order TaskExecuteData launches
        /// them.
        /// </summary>
        [XmlIgnore]
        private Dictionary<SessionSwitchReason, List<Executable>> ExecutionItems { get; set; }

        /// <summary>
        /// Total across all lists, kept by AddExecutionItem and replaced by Reload.
        /// </summary>
        [XmlIgnore]
        private int ExecutionItemCount { get; set; }

        /// <summary>
        /// Created once in the constructor and never replaced, so every caller locks the same
        /// object even after Reload swaps the dictionary.
        /// </summary>
        [XmlIgnore]
        private object ExecutionListLock;
    }
}
