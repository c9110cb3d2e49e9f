using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ValnoZa.General;
using ValnoZa.Communication;
using System.Threading;

namespace OtmServiceApplication
{
    public class OtmServiceApplication : System.Windows.Forms.Form
    {
        private System.Windows.Forms.NotifyIcon trayIcon;
        private ContextMenu m_trayMenu;

        private NamedPipeClient m_namedPipeClient;

        static string MyServiceName = "OtmService";
        static string MyServiceFriendlyName = "CalbeRo Networks Service";

        static DateTime AutoRestartTime = DateTime.Today.AddHours(3);    // 3:00am
        System.Threading.Timer m_autoRestartTimer;

        string m_appVersion = "Unknown";
        string m_otmVersion = "Unknown";

        //-----------------------------------------------------------------------------------
        // OtmServiceApplication
        //-----------------------------------------------------------------------------------
        public OtmServiceApplication()
        {
            InitializeComponent();

            // we don't start connected
            m_namedPipeClient = null;

            // Create a simple tray menu
            m_trayMenu = new ContextMenu();
            // UpdateMenu addresses these items by position, so keep this order.
            m_trayMenu.MenuItems.Add("Start OTM", new EventHandler(OnMenuStartOtm));
            m_trayMenu.MenuItems.Add("Stop OTM", new EventHandler(OnMenuStopOtm));
            m_trayMenu.MenuItems.Add("Restart OTM", new EventHandler(OnMenuRestartOtm));
            m_trayMenu.MenuItems.Add("-");
            m_trayMenu.MenuItems.Add("Version", new EventHandler(OnMenuVersion));

            // Create a tray icon using the form's icon.
            trayIcon = new NotifyIcon();
            trayIcon.Text = MyServiceFriendlyName;
            trayIcon.Icon = this.Icon;

            // Add menu to tray icon and show it.
            trayIcon.ContextMenu = m_trayMenu;
            trayIcon.Visible = true;

            // start off with nameed pipe not connected
            m_namedPipeClient = null;

            // update menu - assume service is running
            UpdateMenu(true);

            // No due time is given here, so the timer stays idle until ScheduleAutoRestart sets it
            // with Change.
            m_autoRestartTimer = new System.Threading.Timer(AutoRestartTimerExpired);

            ScheduleAutoRestart();

            // Ticks every 1000 ms on the UI thread. Each tick refreshes the menu state and keeps
            // the pipe connection and version requests going.
            timer_PollService.Start();
        }

        //---------------------------------------------------------------
        // UpdateMenu()
        //---------------------------------------------------------------
        private void UpdateMenu(bool otmIsRunning)
        {
            if (otmIsRunning)
            {
                // Indexes 0, 1 and 2 are Start, Stop and Restart, in the order they are added in
                // the constructor. Reordering the menu items changes which items these lines
                // enable.
                m_trayMenu.MenuItems[0].Enabled = false;
                m_trayMenu.MenuItems[1].Enabled = true;
                m_trayMenu.MenuItems[2].Enabled = true;
            }
            else
            {
                m_trayMenu.MenuItems[0].Enabled = true;
                m_trayMenu.MenuItems[1].Enabled = false;
                m_trayMenu.MenuItems[2].Enabled = false;
            }
        }

        //---------------------------------------------------------------
        // ConnectToService()
        //---------------------------------------------------------------
        private void ConnectToService()
        {
            if (m_namedPipeClient == null)
            {
                // service has been started, try to connect pipe to it
                // try to connect - it may not be ready yet
                try
                {
                    m_namedPipeClient.Connect(100); // spend 100mS to try to connect (in case other end is in process being ready)
                }
                catch (Exception)
                {
                    m_namedPipeClient = null;
                }
            }
        }

        //---------------------------------------------------------------
        // OnReceivedMessage()
        //---------------------------------------------------------------
        private void OnReceivedMessage(string message)
        {
            try
            {
                // Only a reply with exactly one '=' is used, such as "AppVersion=1.2". A value
                // that contains '=' splits into more parts and is ignored, and so are unknown
                // keys.
                string[] parms = message.Split('=');
                if (parms.Length == 2)
                {
                    // find out where to update the text
                    if (parms[0] == "AppVersion")
                    {
                        m_appVersion = parms[1];
                    }
                    else if (parms[0] == "OtmVersion")
                    {
                        m_otmVersion = parms[1];
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        //---------------------------------------------------------------
        // OnRemoteClose()
        //---------------------------------------------------------------
        private void OnRemoteClose()
        {
            // close our end
            m_namedPipeClient.Close();
            // The versions are asked for again once the next poll tick has built and connected a
            // new client, which clearing the reference makes it do.
            m_appVersion = "Unknown";
            m_otmVersion = "Unknown";
            m_namedPipeClient = null;
        }

        //---------------------------------------------------------------
        // ScheduleAutoRestart()
        //---------------------------------------------------------------
        private void ScheduleAutoRestart()
        {
            // time triggered restart
            DateTime restartTime = AutoRestartTime;
            DateTime nowTime = DateTime.Now;
            // AutoRestartTime is fixed at today's 3:00 when the type loads, so after the helper
            // has run for several days this loop may advance it by more than one day. For example,
            // if the app started yesterday and it is now 14:00, the loop moves 3:00 forward twice,
            // to tomorrow 3:00, giving a due time of 13 hours.
            while (nowTime >= restartTime)
            {
                restartTime = restartTime.AddDays(1);
            }

            // Always positive, because the loop above only stops once restartTime is later than
            // now.
            TimeSpan dueTime = restartTime - nowTime;

            // don't fire earlier than now, don't fire again
            m_autoRestartTimer.Change(dueTime, TimeSpan.Zero);
        }

        //----------------------------------------------------
        // AutoRestartTimerExpired()
        //----------------------------------------------------
        private void AutoRestartTimerExpired(Object state)
        {
            // This runs on a thread-pool thread, because it is a System.Threading.Timer callback, so
            // the restart, which updates the menu, is handed to the UI thread.
            BeginInvoke(new MethodInvoker(TimeTriggeredRestart));
        }

        //---------------------------------------------------------------
        // timer_PollService_Tick
        //---------------------------------------------------------------
        private void timer_PollService_Tick(object sender, EventArgs e)
        {
            // check the status of the Otm service
            CheckServiceStatus();

            if (m_namedPipeClient == null)
            {
                // try to connect
                try
                {
                    // A new client is built on each attempt, with handlers attached before Connect
                    // so the first reply is not missed.
                    m_namedPipeClient = new ValnoZa.Communication.NamedPipeClient("CalbeRoNetworksService");
                    m_namedPipeClient.OnReceive += new ValnoZa.Communication.NamedPipe.MessageEventHandler(OnReceivedMessage);
                    m_namedPipeClient.OnClose += new ValnoZa.Communication.NamedPipe.RemoteCloseEventHandler(OnRemoteClose);
                    m_namedPipeClient.Connect(100);
                }
                catch (Exception)
                {
                    // Resetting the versions means the Version box shows "Unknown" rather than the
                    // values from an earlier connection, and they are requested again after the
                    // next connect.
                    m_namedPipeClient = null;
                    m_appVersion = "Unknown";
                    m_otmVersion = "Unknown";
                }
            }
            else
            {
                // if we are connected, we want to poll the service for version number etc
                if (m_appVersion == "Unknown")
                {
                    // Only one request goes out per tick. OtmVersion is requested on the ticks
                    // after AppVersion has arrived, so both normally fill within a few seconds of
                    // connecting.
                    m_namedPipeClient.Send("GetAppVersion");
                }
                else if (m_otmVersion == "Unknown")
                {
                    // Only call once first one is filled
                    m_namedPipeClient.Send("GetOtmVersion");
                }

            }
        }

        //---------------------------------------------------------------
        // ProgramFilesx86()
        //---------------------------------------------------------------
        private static string ProgramFilesx86()
        {
            // The process is 64-bit when IntPtr.Size is 8. PROCESSOR_ARCHITEW6432 is set for a
            // 32-bit process under WOW64. In both cases the 32-bit folder is the "(x86)" one,
            // while on a 32-bit OS it is plain ProgramFiles.
            if (8 == IntPtr.Size || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }


        //-----------------------------------------------------------------------------------
        // OnLoad
        //-----------------------------------------------------------------------------------
        protected override void OnLoad(EventArgs e)
        {
            // Only the tray icon should be visible. The form exists to own the icon, menu and
            // timers.
            Visible = false; // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.

            base.OnLoad(e);
        }

        //---------------------------------------------------------------
        // TimeTriggeredRestart()
        //---------------------------------------------------------------
        private void TimeTriggeredRestart()
        {
            // queue up for next episode
            ScheduleAutoRestart();

            // restart the OTM service
            WindowsServices.StopService(MyServiceName, 10000);

            // The next run has already been scheduled above, so a failed start still leaves a
            // restart queued for the following night.
            if (WindowsServices.StartService(MyServiceName, 10000))
            {
                UpdateMenu(true);
            }
            else
            {
                UpdateMenu(false);
            }
        }

        //---------------------------------------------------------------
        // CheckServiceStatus
        //---------------------------------------------------------------
        private void CheckServiceStatus()
        {
            // see if the OTM service is running
            if (WindowsServices.CheckServiceIsRunning(MyServiceName))
            {
                UpdateMenu(true);
            }
            else
            {
                UpdateMenu(false);
            }

        }
        //---------------------------------------------------------------
        // OnMenuStartOtm()
        //---------------------------------------------------------------
        void OnMenuStartOtm(object sender, EventArgs e)
        {
            // bring up a please wait dialog 
            PleaseWaitDialog pleaseWaitDlg = new PleaseWaitDialog("Starting the " + MyServiceFriendlyName + "\nPlease Wait...");
            pleaseWaitDlg.Show();

            // These calls block the UI thread for up to 10 s each, and the poll timer does not
            // tick during that time. The result is judged by the status check below, not by this
            // return value.
            WindowsServices.StartService(MyServiceName, 10000);

            // dismiss
            pleaseWaitDlg.Close();

            // check whether it is running
            if (WindowsServices.CheckServiceIsRunning(MyServiceName))
            {
                MessageBox.Show("The " + MyServiceFriendlyName + " Started successfully");
                UpdateMenu(true);
            }
            else
            {
                MessageBox.Show("The " + MyServiceFriendlyName + " Failed to start");
                UpdateMenu(false);
            }
        }

        //---------------------------------------------------------------
        // OnMenuStopOtm()
        //---------------------------------------------------------------
        void OnMenuStopOtm(object sender, EventArgs e)
        {
            // bring up a please wait dialog 
            PleaseWaitDialog pleaseWaitDlg = new PleaseWaitDialog("Stopping the " + MyServiceFriendlyName + "\nPlease Wait...");
            pleaseWaitDlg.Show();

            WindowsServices.StopService(MyServiceName, 10000);

            // dismiss
            pleaseWaitDlg.Close();

            // check whether it is running
            if (!WindowsServices.CheckServiceIsRunning(MyServiceName))
            {
                MessageBox.Show("The " + MyServiceFriendlyName + " Stopped successfully");
                UpdateMenu(false);
            }
            else
            {
                MessageBox.Show("The " + MyServiceFriendlyName + " Failed to stop");
                UpdateMenu(true);
            }
        }

        //---------------------------------------------------------------
        // OnMenuRestartOtm()
        //---------------------------------------------------------------
        void OnMenuRestartOtm(object sender, EventArgs e)
        {
            // bring up a please wait dialog 
            PleaseWaitDialog pleaseWaitDlg = new PleaseWaitDialog("Stopping the " + MyServiceFriendlyName + "\nPlease Wait...");
            pleaseWaitDlg.Show();

            // restart
            WindowsServices.StopService(MyServiceName, 10000);
            // A restart can block for up to 20 s in total, 10 s to stop and 10 s to start.
            pleaseWaitDlg.SetText("Starting the " + MyServiceFriendlyName + "\nPlease Wait...");
            WindowsServices.StartService(MyServiceName, 10000);

            // dismiss
            pleaseWaitDlg.Close();

            // check whether it is running
            if (WindowsServices.CheckServiceIsRunning(MyServiceName))
            {
                MessageBox.Show("The " + MyServiceFriendlyName + " Restarted successfully");
                UpdateMenu(true);
            }
            else
            {
                MessageBox.Show("The " + MyServiceFriendlyName + " Failed to restart");
                UpdateMenu(false);
            }
        }

        //---------------------------------------------------------------
        // OnMenuVersion()
        //---------------------------------------------------------------
        void OnMenuVersion(object sender, EventArgs e)
        {
            // Shows whatever the pipe has supplied so far, or "Unknown" when not yet received or
            // after a failed connect.
            MessageBox.Show("App Version:\t" + m_appVersion +
                            "\nOTM Version:\t" + m_otmVersion + "\n",
                            "Version Info");
        }

        //---------------------------------------------------------------
        // Dispose()
        //---------------------------------------------------------------
        protected override void Dispose(bool disposing)
        {
            // Clean up any components being used.
            if (disposing)
            {
                // Disposing the NotifyIcon removes it from the tray, so the icon does not linger
                // after exit.
                trayIcon.Dispose();
                if (components != null)
                {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }
        
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer_PollService;

        // NOTE: The following procedure is required by the Windows Forms Designer.
        // It can be modified using the Windows Forms Designer.  Do not modify it
        // using the code editor.
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OtmServiceApplication));
            this.timer_PollService = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // timer_PollService
            // 
            this.timer_PollService.Interval = 1000;
            this.timer_PollService.Tick += new System.EventHandler(this.timer_PollService_Tick);
            // 
            // OtmServiceApplication
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 261);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "OtmServiceApplication";
            this.Text = "OTM";
            this.ResumeLayout(false);

        }
    }
}
