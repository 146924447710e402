/*
 * Launches configured programs when Windows raises a session-switch event. A dedicated listener
 * thread waits for a start signal, snapshots the configuration's lists, subscribes to
 * SystemEvents.SessionSwitch, then loops on five auto-reset events, handling pause, resume and
 * reload requests until the exit event arrives. Each switch that arrives while not paused builds a
 * TaskExecuteData for its reason under the list lock and hands it to a new thread, which starts
 * the matching programs in order. The public control methods only set events, so callers never
 * block on the listener.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace LockAndExecute
{
    public class SessionSwitchDetector
    {
        /// <summary>
        /// Captures the executables for one reason when the event fires, so a later reload does not
        /// change a run already under way.
        /// </summary>
        public class TaskExecuteData
        {
            public List<TaskExecutor> Tasks;

            public TaskExecuteData(Dictionary<SessionSwitchReason, List<Executable>> executionList, SessionSwitchReason reason)
            {
                BuildExecuteList(executionList, reason);
            }

            ~TaskExecuteData()
            {
            }

            /// <summary>
            /// When the reason has no entry, Tasks stays null and Execute does nothing.
            /// </summary>
            private bool BuildExecuteList(Dictionary<SessionSwitchReason, List<Executable>> executionList, SessionSwitchReason reason)
            {
                List<Executable> taskList;
                if (executionList.TryGetValue(reason, out taskList))
                {
                    this.Tasks = new List<TaskExecutor>(taskList.Count);
                    foreach (Executable task in taskList)
                    {
                        this.Tasks.Add(new TaskExecutor(task));
                    }
                }

                return taskList != null;
            }

            /// <summary>
            /// Runs the tasks one after another on the calling thread; a task with WaitToFinish
            /// holds back the ones after it until its process exits.
            /// </summary>
            public void Execute()
            {
                if (this.Tasks != null)
                {
                    foreach (var task in this.Tasks)
                    {
                        task.Execute();
                    }
                }
            }
        }

        public class TaskExecutor
        {
            private Executable Task;

            public TaskExecutor(Executable executeable)
            {
                this.Task = executeable;
            }

            /// <summary>
            /// CreateNoWindow is the inverse of CreateWindow. Any exception is caught here, so one
            /// entry that fails to start does not stop the rest of the list.
            /// </summary>
            public void Execute()
            {
                try
                {
                    ProcessStartInfo processInfo = new ProcessStartInfo(Task.FileName)
                    {
                        Arguments = this.ExpandArgumentList(),
                        UseShellExecute = this.Task.UseShellExecute,
                        CreateNoWindow = !this.Task.CreateWindow,
                    };

                    Process execProcess = Process.Start(processInfo);
                    if (Task.WaitToFinish)
                        execProcess.WaitForExit();
                }

                catch (Exception)
                {

                }
            }

            /// <summary>
            /// Built fresh on each launch, so the date and user values reflect the moment the
            /// program starts.
            /// </summary>
            private string ExpandArgumentList()
            {
                ArgumentParams argumentParams = new ArgumentParams(Task);
                return argumentParams.ExpandedArgumentList;

            }

            // Private Class - All parameter string expansion stuff
            private class ArgumentParams
            { 
                /// <summary>
                /// All expansion happens in the constructor; the result is read back through
                /// ExpandedArgumentList.
                /// </summary>
                public ArgumentParams(Executable task)
                {
                    CurrentTask = task;

                    // Only the date entry uses the option text; an empty option from a plain
                    // %date% gives DateTime's default general format.
                    ReplacementMap = new Dictionary<string, Func<string, string>>()
                    {
                        {"trigger", (option) => CurrentTask.Trigger.ToString()},
                        {"user", (option) => WindowsIdentity.GetCurrent().Name},
                        {"date", (option) => DateTime.Now.ToString(option)}
                    };

                    // Matches %name% or %name-format%. For %date-yyyyMMdd% the first branch fails
                    // at the hyphen, so the second captures Key "date" and Options "yyyyMMdd".
                    // Text containing a space, such as %a b%, does not match and is left alone.
                    string pattern = string.Format(@"\%((?<{1}>\w+?)|(?<{0}>(?<{1}>\w+?)-(?<{2}>.+?)))\%", ArgumentParams.FullArg, ArgumentParams.Key, ArgumentParams.Options);
                    Regex r = new Regex(pattern);
                    ExpandedArgumentList = r.Replace(CurrentTask.Arguments, Replace);
                }

                /// <summary>
                /// A match whose key is not in the map, such as %path% or %USER% (the lookup is
                /// case-sensitive), is returned unchanged, so it stays literal in the arguments.
                /// </summary>
                public string Replace(Match match)
                {
                    string key =  match.Groups[ArgumentParams.Key].Value;
                    if (key.Length == 0)
                    {
                        return match.Value;
                    }

                    string options = match.Groups[ArgumentParams.Options].Value;

                    Func<string, string> op;
                    if (ReplacementMap.TryGetValue(key, out op))
                    {
                        return op(options);
                    }
                        
                    return match.Value;
                }

                public string ExpandedArgumentList { get; set; }

                private Dictionary<string, Func<string, string>> ReplacementMap { get; set; }
                private Executable CurrentTask { get; set; }
 
                /// <summary>
                /// These group names link the pattern to the lookups in Replace.
                /// </summary>
                private const string FullArg = "FullArg";
                private const string Key = "Key";
                private const string Options = "Options";

            }
        }

        /// <summary>
        /// Places the five events in an array in EventIndex order, so the index WaitAny returns can
        /// be cast straight to EventIndex. Being auto-reset, a Set made while the listener is busy
        /// is held until the next wait, and repeated Sets before then count once.
        /// </summary>
        public class SyncEvents
        {
	        public SyncEvents()
	        {
                StartThreadEvent = new AutoResetEvent(false);
                ReloadDataEvent = new AutoResetEvent(false);
		        ExitThreadEvent = new AutoResetEvent(false);
                PauseThreadEvent = new AutoResetEvent(false);
                ResumeThreadEvent = new AutoResetEvent(false);

		        // kNumEvents sizes the array; a new event needs an index before kNumEvents and a
		        // slot filled below.
		        m_eventArray = new WaitHandle [(int)EventIndex.kNumEvents];
        		
                m_eventArray[(int)EventIndex.kStartEventIndex] = StartThreadEvent;
                m_eventArray[(int)EventIndex.kReloadDataEventIndex] = ReloadDataEvent;
                m_eventArray[(int)EventIndex.kExitThreadEventIndex] = ExitThreadEvent;
                m_eventArray[(int)EventIndex.kPauseThreadEventIndex] = PauseThreadEvent;
                m_eventArray[(int)EventIndex.kResumeThreadEventIndex] = ResumeThreadEvent;
	        }

	        public EventWaitHandle ExitThreadEvent { get; set; }
            public EventWaitHandle ReloadDataEvent { get; set; }
            public EventWaitHandle StartThreadEvent { get; set; }
            public EventWaitHandle PauseThreadEvent { get; set; }
            public EventWaitHandle ResumeThreadEvent { get; set; }

            public WaitHandle[] EventArray 
            {
	            get {return m_eventArray;}
            }

            public enum EventIndex
            {
        	    kStartEventIndex = 0,
                kReloadDataEventIndex = 1,
        	    kExitThreadEventIndex = 2,
                kPauseThreadEventIndex = 3,
                kResumeThreadEventIndex = 4,
                kNumEvents = 5
            };

            private WaitHandle[] m_eventArray;
        }

        /// <summary>
        /// Written by Pause and Resume on the listener thread, and read under the same lock by the
        /// session-switch handler.
        /// </summary>
        private bool IsPaused { get; set; }

        /// <summary>
        /// The thread starts at once but blocks until StartThread, so the caller can finish its own
        /// setup first.
        /// </summary>
        public SessionSwitchDetector(ConfigurationManager configManager)
        {
            this.ConfigManager = configManager;
            this.ThreadSyncEvents = new SyncEvents();
            this.ExecuteListLock = new object();

            this.DetectThread = new Thread(this.ThreadStart);
            this.DetectThread.Name = "Event Listener Thread";
            this.DetectThread.Start();
        }

        public void StartThread()
        {
            this.ThreadSyncEvents.StartThreadEvent.Set();
        }

        public void ReloadData()
        {
            this.ThreadSyncEvents.ReloadDataEvent.Set();
        }

        public void ExitThread()
        {
            this.ThreadSyncEvents.ExitThreadEvent.Set();
        }

        public void PauseThread()
        {
            this.ThreadSyncEvents.PauseThreadEvent.Set();
        }

        public void ResumeThread()
        {
            this.ThreadSyncEvents.ResumeThreadEvent.Set();
        }

        /// <summary>
        /// The snapshot is taken before subscribing, so the first switch event already has a list
        /// to use.
        /// </summary>
        private void ThreadStart()
        {
            this.ThreadSyncEvents.StartThreadEvent.WaitOne();

            // Load initial data/events
            this.GetExecutionList();

            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(this.SwitchEventDetected);
            this.IsPaused = false; // Set Initial State

            for(;;)
            {
                // WaitAny takes the lowest signaled index, so a pending reload (1) is handled
                // before a pending exit (2), and exit is taken on the next pass. A later
                // StartThread signal matches no case and is ignored.
                int eventIndex = WaitHandle.WaitAny(this.ThreadSyncEvents.EventArray);
                SyncEvents.EventIndex parsedIndex = (SyncEvents.EventIndex)eventIndex;

                if (parsedIndex == SyncEvents.EventIndex.kExitThreadEventIndex)
                {
                    break;
                }

                switch (parsedIndex)
                {
                    case SyncEvents.EventIndex.kPauseThreadEventIndex:
                        this.Pause();
                        break;

                    case SyncEvents.EventIndex.kResumeThreadEventIndex:
                        this.Resume();
                        break;

                    case SyncEvents.EventIndex.kReloadDataEventIndex:
                        this.GetExecutionList();
                        break;
                }
            }

            // An equal delegate built from the same method and instance removes the earlier
            // subscription.
            SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(this.SwitchEventDetected);
        }

        /// <summary>
        /// Replaces the reference under the lock, so the switch handler sees either the old
        /// snapshot or the new one.
        /// </summary>
        private void GetExecutionList()
        {
            lock (this.ExecuteListLock)
            {
                this.ConfigManager.GetExecutionList(out this.ExecutionItems);
            }
        }

        private void Pause()
        {
            lock (this.ExecuteListLock)
            {
                this.IsPaused = true;
            }
        }

        private void Resume()
        {
            lock (this.ExecuteListLock)
            {
                this.IsPaused = false;
            }
        }

        /// <summary>
        /// Holding the lock keeps the pause check and list read consistent with Pause, Resume and
        /// reload. Launching on a new thread keeps the SystemEvents callback short even when tasks
        /// wait on their processes.
        /// </summary>
        private void SwitchEventDetected(object sender, SessionSwitchEventArgs e)
        {
            lock(this.ExecuteListLock)
            {
                if(this.IsPaused)
                    return;

                TaskExecuteData data = new TaskExecuteData(this.ExecutionItems, e.Reason);

                Thread newThread = new Thread(this.StartTaskExecuteThread);
                newThread.Name = "Task Execute Thread - " + e.Reason.ToString();
                newThread.Start(data); 
            }
        }

        /// <summary>
        /// Thread entry for each switch; the argument is the TaskExecuteData built in
        /// SwitchEventDetected.
        /// </summary>
        public void StartTaskExecuteThread(object sender)
        {
            TaskExecuteData data = (TaskExecuteData)sender;
            
            if (data != null)
            {
                data.Execute();
            }
        }

        private Thread DetectThread;
        private SyncEvents ThreadSyncEvents;
        private ConfigurationManager ConfigManager;
        private Object ExecuteListLock;
        /// <summary>
        /// Null until the listener receives the start event and takes its first snapshot.
        /// </summary>
        private Dictionary<SessionSwitchReason, List<Executable>> ExecutionItems;
    }

}
