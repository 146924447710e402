/*
 * Hidden main window that owns the application's lifetime. It allows one instance per logon
 * session through a named mutex, loads the configuration, optionally shows a tray icon with a
 * context menu, then starts the session-switch detector. Menu clicks drive the detector through
 * its signalling methods. Pause and Resume swap which menu item is enabled, and Reload re-reads
 * the file, requests a new snapshot and refreshes the item count. Closing the window hides the
 * icon and tells the listener thread to exit.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Security.Principal;
using System.Windows.Media.Animation;
using Microsoft.Win32;


using System.Windows.Media;
using LockAndLoad;

namespace LockAndExecute
{
    /// <summary>
    /// Interaction logic for WindowMain.xaml
    /// </summary>
    public partial class WindowMain : Window
    {
        public WindowMain()
        {
            // Can only run one instance of Lock and Load at a time, sorry - 1
            String mutexName = "belvera.net+++LockAndLoadMutex";
            // The Local\ prefix scopes the name to the current logon session, so another user's
            // session can run its own copy; createdNew is false when this session already has one.
            Mutex mtx = new Mutex(false, @"Local\" + mutexName, out bool createdNew);

            if (!createdNew)
            {
               System.Windows.MessageBox.Show("You can only run a single instance of Lock and Load at a time");
               this.Close();
               return;
            }
            // Can only run one instance of Lock and Load at a time, sorry - 2

            InitializeComponent();

            this.Paused = false;
            // When the file exists but cannot be read, Load's exception leaves this constructor.
            this.ConfigManager = ConfigurationManager.Load();

            this.SetupNotifications();

            this.SwitchDetector = new SessionSwitchDetector(this.ConfigManager);  // YOU MUST REGISTER STATIC EVENTS/CLASSES BEFORE THIS IS INSTANTIATED
            // Releases the listener thread to take its first snapshot and subscribe.
            this.SwitchDetector.StartThread();

            this.InstanceMutex = mtx; // Held for the life of the window. NOTE: This mutex is closed automatically by the OS when the process closes
        }

        ~WindowMain()
        {
            if (this.NotificationIcon != null)
                this.NotificationIcon.Dispose();
        }

        /// <summary>
        /// The window is minimized and hidden in every mode. Without InteractiveMode no icon is
        /// created, so NotificationIcon stays null and none of the menu handlers can be reached.
        /// </summary>
        private void SetupNotifications()
        {
            // No need to show the main window
            WindowState = WindowState.Minimized;
            Hide();

            if (!ConfigManager.InteractiveMode)
                return;
        
            this.NotificationIcon = new System.Windows.Forms.NotifyIcon();
            this.NotificationIcon.Icon = new System.Drawing.Icon(System.Drawing.SystemIcons.Exclamation, 40, 40);
            this.NotificationIcon.Visible = true;

            this.NotificationIcon.ContextMenu = this.SetupNotificaitonContextMenu();
        }

        /// <summary>
        /// Separators take positions in MenuItems too, so the Pause and Resume positions come from
        /// Add's return value rather than itemCounter. For example, Pause lands at 2 and Resume at
        /// 3, while itemCounter gives them 1 and 2.
        /// </summary>
        private ContextMenu SetupNotificaitonContextMenu()
        {
            ContextMenu menu = new ContextMenu();

            int itemCounter = 0;

            MenuItem itemCount = new MenuItem();
            this.ActiveItemCountItemIndex = itemCounter++;
            itemCount.Index = this.ActiveItemCountItemIndex;
            menu.MenuItems.Add(itemCount);

            // Set once here, then refreshed after each reload.
            this.UpdateActiveItemCount(itemCount);

            menu.MenuItems.Add(new MenuItem("-"));

            MenuItem itemPause = new MenuItem();
            itemPause.Index = itemCounter++;
            itemPause.Text = "&Pause";
            itemPause.Click += new EventHandler(this.menuItemPause_Click);
            this.PauseMenuItemIndex = menu.MenuItems.Add(itemPause);

            MenuItem itemResume = new MenuItem();
            itemResume.Index = itemCounter++;
            itemResume.Text = "&Resume";
            itemResume.Click += new EventHandler(this.menuItemResume_Click);
            // Starts disabled to match the unpaused state set in the constructor.
            itemResume.Enabled = false;
            this.ResumeMenuItemIndex = menu.MenuItems.Add(itemResume);

            menu.MenuItems.Add(new MenuItem("-"));

            MenuItem configSubMenu = new System.Windows.Forms.MenuItem();
            configSubMenu.Text = "Configuration";
            configSubMenu.Index = itemCounter++;
            menu.MenuItems.Add(configSubMenu);

            int subItemCounter = 0;

            MenuItem itemReload = new MenuItem();
            itemReload.Index = subItemCounter++;
            itemReload.Text = "Reload Configuration";
            itemReload.Click += new EventHandler(this.menuItemReload_Click);
            configSubMenu.MenuItems.Add(itemReload);


            MenuItem itemViewConfigFile = new MenuItem();
            itemViewConfigFile.Index = subItemCounter++;
            itemViewConfigFile.Text = "View Configuration File Location";
            itemViewConfigFile.Click += new EventHandler(this.menuItemViewConfigFile_Click);
            configSubMenu.MenuItems.Add(itemViewConfigFile);

            menu.MenuItems.Add(new MenuItem("-"));

            MenuItem itemAbout = new MenuItem();
            itemAbout.Index = itemCounter++;
            itemAbout.Text = "&About";
            itemAbout.Click += new EventHandler(this.menuItemAbout_Click);
            menu.MenuItems.Add(itemAbout);

            MenuItem itemExit = new MenuItem();
            itemExit.Index = itemCounter++;
            itemExit.Text = "E&xit";
            itemExit.Click += new EventHandler(this.menuItemExit_Click);
            menu.MenuItems.Add(itemExit);

            return menu;
        }

        /// <summary>
        /// Shows the total across all triggers, not only those for one reason.
        /// </summary>
        private void UpdateActiveItemCount(MenuItem item)
        {
            string countText = "Active Items - " + this.ConfigManager.GetExecutionItemsCount().ToString();
            item.Text = countText;
        }

        private ConfigurationManager ConfigManager { get; set; }
        private SessionSwitchDetector SwitchDetector { get; set; }
        private Mutex InstanceMutex { get; set; }
        private System.Windows.Forms.NotifyIcon NotificationIcon {set; get;}

        private int PauseMenuItemIndex { get; set; }
        private int ResumeMenuItemIndex { get; set; }
        private int ActiveItemCountItemIndex { get; set; }
        /// <summary>
        /// The window's own copy of the pause state, used for the menu; the detector keeps a
        /// separate flag set through its events.
        /// </summary>
        private bool Paused { get; set; }

        #region Event Handlers
        /// <summary>
        /// ExitThread only signals; the listener leaves its loop and unsubscribes on its own thread
        /// afterwards.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.NotificationIcon != null)
                this.NotificationIcon.Visible = false;
            this.SwitchDetector.ExitThread();
        }

        /// <summary>
        /// A minimized window is hidden so it is left only in the tray.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                Hide();
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Uses the positions recorded when the menu was built; these handlers exist only when the
        /// icon was created.
        /// </summary>
        private void UpdatePauseResumeItems()
        {
            this.NotificationIcon.ContextMenu.MenuItems[this.PauseMenuItemIndex].Enabled = !this.Paused;
            this.NotificationIcon.ContextMenu.MenuItems[this.ResumeMenuItemIndex].Enabled = this.Paused;
        }

        private void menuItemPause_Click(object Sender, EventArgs e)
        {
            this.Paused = true;
            this.UpdatePauseResumeItems();
            // The pause takes effect only once the listener thread handles the event, after the
            // menu has already changed.
            this.SwitchDetector.PauseThread();     
        }

        private void menuItemResume_Click(object Sender, EventArgs e)
        {
            this.Paused = false;
            this.UpdatePauseResumeItems();
            this.SwitchDetector.ResumeThread();
        }

        private void menuItemReload_Click(object Sender, EventArgs e)
        {
            // Reloading before signalling means the listener's next snapshot comes from the new
            // lists; signalling first could copy the old ones.
            this.ConfigManager.Reload();
           
            // Reset events in the switch Detector
            this.SwitchDetector.ReloadData();

            this.UpdateActiveItemCount(this.NotificationIcon.ContextMenu.MenuItems[this.ActiveItemCountItemIndex]);
        }

        /// <summary>
        /// Creating the folder first lets the shell open it even before any configuration has been
        /// saved.
        /// </summary>
        private void menuItemViewConfigFile_Click(object Sender, EventArgs e)
        {
            ConfigurationManager.SetupConfigurationDirectory();
            Process.Start(ConfigurationManager.GetConfigurationFolder());
        }

        /// <summary>
        /// Any failure to open the log directory in the shell is swallowed.
        /// </summary>
        private void menuItemShowLogFileLocation_Click(object Sender, EventArgs e)
        {
            string path = Path.GetDirectoryName(this.ConfigManager.LoggingPath);
            try
            {
                Process.Start(path);
            }
            catch (Exception)
            { 
                
            }
        }

        private void menuItemClearLogs_Click(object Sender, EventArgs e)
        {
            Process.Start(ConfigurationManager.GetConfigurationFolder());
        }

        private void menuItemExit_Click(object Sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Non-null only while the modal About dialog is open, so a second About click from the
        /// tray during that time is ignored.
        /// </summary>
        private LockAndLoad.WindowAbout AboutWindow;

        private void menuItemAbout_Click(object Sender, EventArgs e)
        {
            if(this.AboutWindow != null)
                return;

            this.AboutWindow = new LockAndLoad.WindowAbout();
            this.AboutWindow.ShowDialog();
            this.AboutWindow = null;
        }

        #endregion
    }
}
