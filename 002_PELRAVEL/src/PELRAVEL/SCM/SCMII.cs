/*
 * Keeps an invisible, zero-size tool window alive to host a tray icon and a WMI subscription to
 * PELRAVEL_Event in root\WMI. Each event's PELRAVELEvt value is moved onto the UI thread, where
 * its low byte selects the P1 or P2 handler. If that handler's stored path is empty, a settings
 * dialog opens; otherwise the stored file is started. Both paths live in user-scoped settings and
 * are saved as soon as they change. The two start flags stop a second dialog from opening while
 * one is already showing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Management;
using System.Windows;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using WPFOSD;
using PELRAVEL.SCM;

namespace PELRAVEL.SCM
{
    public class SCMII : Form
    {
        private const int PBT_APMRESUMEAUTOMATIC = 0x0012;
        private IContainer components;
        private ManagementEventWatcher WMIEventWatcher;
        private IntPtr hWnd;
        private NotifyIcon notifyIcon;
        /// <summary>
        /// Each flag is true only while its settings dialog is open. ShowDialog runs a nested
        /// message loop, so menu clicks and posted WMI events can re-enter these handlers during
        /// that time.
        /// </summary>
        private Boolean bool_P1Start, bool_P2Start;

        //WMI event (PELRAVELEvt) code define
        enum WMIEventCode
        {
            /// <summary>
            /// Compared only against the low byte of PELRAVELEvt, so higher bits do not affect
            /// which handler runs.
            /// </summary>
            UserDefine = 111,
            UserDefine2 = 127
        }

        protected override void Dispose(bool disposing)
        {
            // The watcher is stopped first so that it delivers no more events while the form's
            // components are torn down.
            if (WMIEventWatcher != null)
            {
                WMIEventWatcher.Stop();
            }

            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A zero client size, zero opacity and no taskbar entry keep the form unseen. Its Text
        /// "SCM" is the title that Program searches for.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SCMII));
            this.SuspendLayout();
            // 
            // SCMII
            // 
            this.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.ControlBox = false;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SCMII";
            this.Opacity = 0D;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "SCM";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);
        }

        public string P1ExecutePath
        {
            get
            {
                return global::SCM.Properties.Settings.Default.P1ExecutePath;
            }
            set
            {
                global::SCM.Properties.Settings.Default.P1ExecutePath = value;
                global::SCM.Properties.Settings.Default.Save();
            }
        }

        public string P2ExecutePath
        {
            get
            {
                return global::SCM.Properties.Settings.Default.P2ExecutePath;
            }
            set
            {
                global::SCM.Properties.Settings.Default.P2ExecutePath = value;
                global::SCM.Properties.Settings.Default.Save();
            }
        }

        //Detect user.config error
        protected override void WndProc(ref Message m)
        {
            // The WParam of this message carries the power event code. Only an automatic resume
            // triggers the same user.config check that Main runs at startup.
            if (m.Msg == 0x0218)
            {
                //--- detect power down wake event
                if (m.WParam.ToInt32() == PBT_APMRESUMEAUTOMATIC)
                {
                    try
                    {
                        ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
                    }
                    catch (ConfigurationErrorsException Error)
                    {
                        string[] path = Error.Message.Split('(');
                        string FilePath = path[1].Remove(path[1].Length - 1, 1);
                        FilePath = FilePath.Remove(FilePath.IndexOf("user.config")) + "user.config";
                        FileInfo fileInfo = new System.IO.FileInfo(FilePath);

                        if (fileInfo.Exists)
                        {
                            fileInfo.Delete();
                        }
                    }
                }
            }

            base.WndProc(ref m);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams Params = base.CreateParams;
                // Clearing the app-window style and setting the tool-window style keep the form
                // out of the taskbar and the Alt+Tab list.
                Params.ExStyle &= ~0x00040000; // WS_EX_APPWINDOW
                Params.ExStyle |= 0x00000080; // WS_EX_TOOLWINDOW		
                return Params;
            }
        }

        public SCMII()
        {
            InitializeComponent();
            // The container owns the NotifyIcon, so disposing the form also removes the tray icon.
            components = new System.ComponentModel.Container();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            hWnd = this.Handle;

            try
            {
                // Subscribes to every PELRAVEL_Event instance raised in the local root\WMI
                // namespace.
                WqlEventQuery LWQLEventQuery = new WqlEventQuery("SELECT * FROM PELRAVEL_Event");
                ManagementScope LMScope = new ManagementScope(@"\\.\root\WMI");
                LMScope.Connect();
                if (LMScope.IsConnected)
                {
                    WMIEventWatcher = new ManagementEventWatcher(LMScope, LWQLEventQuery);
                    //Detect PELRAVELEvt change
                    WMIEventWatcher.EventArrived += new EventArrivedEventHandler(WMIEventWatcher_EventArrived);
                    WMIEventWatcher.Start();
                }
            }
            catch
            {
                // Any failure to connect or to start the watcher ends the application, and the
                // return skips creating the tray icon.
                System.Windows.Forms.Application.Exit();
                return;
            }
            CreateNotifyIcon();
        }

        private void CreateNotifyIcon()
        {
            // This method runs again after a settings dialog opened by a WMI event, so that the
            // menu reflects the new paths. The old icon is disposed first so the tray never shows
            // two icons.
            if (notifyIcon != null)
            {
                notifyIcon.Dispose();
            }

            notifyIcon = new NotifyIcon(this.components);
            // Mono's NotifyIcon leaves the container out; where it is already in, Add does nothing.
            this.components.Add(notifyIcon);
            notifyIcon.Icon = this.Icon;
            notifyIcon.Text = "SCM";

            ContextMenu TrayContextMenu = new ContextMenu();

            MenuItem ExitMenuItem = new MenuItem("E&xit");
            MenuItem P1MenuItem = new MenuItem("&P1 Setting");
            MenuItem P2MenuItem = new MenuItem("&P2 Setting");

            // A setting item appears only when its path is non-blank. For example, with P1 set and
            // P2 empty, the menu shows "P1 Setting" and "Exit", and P2 can only be set through its
            // WMI event.
            if (!String.IsNullOrWhiteSpace(global::SCM.Properties.Settings.Default.P1ExecutePath))
            {
                TrayContextMenu.MenuItems.Add(P1MenuItem); 
            }

            if (!String.IsNullOrWhiteSpace(global::SCM.Properties.Settings.Default.P2ExecutePath))
            {
                TrayContextMenu.MenuItems.Add(P2MenuItem); 
            }


            TrayContextMenu.MenuItems.Add(ExitMenuItem);

            //notifyIcon2ContextMenu
            ExitMenuItem.Click += ((object sender, System.EventArgs e) =>
            {
                // Closing the only form ends Application.Run in Main, which then releases the
                // mutex.
                this.Close();
            });

            P1MenuItem.Click += ((object sender, System.EventArgs e) =>
            {
                if (!this.bool_P1Start)
                {
                    this.bool_P1Start = true;
                    // The current path is handed over through the static field before the window
                    // is built, and the dialog receives SetP1ExecutePath, which saves any path it
                    // is given.
                    P1SettingWnd.P1ExecutePath = global::SCM.Properties.Settings.Default.P1ExecutePath;
                    P1SettingWnd SettingDelegated = new P1SettingWnd();
                    SettingDelegated.SetP1ExecutePath = new P1SettingWnd.P1SettingDelegateMethod(SetP1ExecutePath);
                    SettingDelegated.ShowDialog();
                    this.bool_P1Start = false;
                }
            });

            P2MenuItem.Click += ((object sender, System.EventArgs e) =>
            {
                if (!this.bool_P2Start)
                {
                    this.bool_P2Start = true;
                    P2SettingWnd.P2ExecutePath = global::SCM.Properties.Settings.Default.P2ExecutePath;
                    P2SettingWnd SettingDelegated = new P2SettingWnd();
                    SettingDelegated.SetP2ExecutePath = new P2SettingWnd.P2SettingDelegateMethod(SetP2ExecutePath);
                    SettingDelegated.ShowDialog();
                    this.bool_P2Start = false;
                }
            });

            notifyIcon.ContextMenu = TrayContextMenu;
            notifyIcon.Visible = true;
        }

        /// <summary>
        /// This handler runs on a WMI thread. BeginInvoke queues the work to the form's thread
        /// without waiting, so dialogs and the tray icon are touched only on that thread.
        /// </summary>
        void WMIEventWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            //detect PELRAVELEvt

            int WMIEvent = int.Parse(e.NewEvent["PELRAVELEvt"].ToString());
            this.BeginInvoke(new System.Action(() => WMIEventMath(WMIEvent)));
        }

        private void SetP1ExecutePath(string P1ExecutePath)
        {
            global::SCM.Properties.Settings.Default.P1ExecutePath = P1ExecutePath;
            global::SCM.Properties.Settings.Default.Save();
        }

        private void SetP2ExecutePath(string P2ExecutePath)
        {
            global::SCM.Properties.Settings.Default.P2ExecutePath = P2ExecutePath;
            global::SCM.Properties.Settings.Default.Save();
        }

        public void WMIEventMath(int WMIEvent)
        {
            // Masking keeps the low byte. For example, 0x016F gives 0x6F = 111 (UserDefine) and
            // 0x027F gives 0x7F = 127 (UserDefine2); any other value matches no case and is
            // ignored.
            WMIEventCode LEvent = (WMIEventCode)(WMIEvent & 0xFF);

            switch (LEvent)
            {
                case WMIEventCode.UserDefine:
                    if (String.IsNullOrEmpty(global::SCM.Properties.Settings.Default.P1ExecutePath))
                    {
                        // No dialog opens while either dialog is already showing, whether it was
                        // opened from the menu or by an event. In that case the event is dropped.
                        if (!this.bool_P2Start && !this.bool_P1Start)
                        {
                            this.bool_P1Start = true;
                            P1SettingWnd.P1ExecutePath = global::SCM.Properties.Settings.Default.P1ExecutePath;
                            P1SettingWnd SettingDelegated = new P1SettingWnd();
                            SettingDelegated.SetP1ExecutePath = new P1SettingWnd.P1SettingDelegateMethod(SetP1ExecutePath);
                            SettingDelegated.ShowDialog();
                            // The tray menu is rebuilt so that a newly saved path adds its setting
                            // item.
                            CreateNotifyIcon();
                            this.bool_P1Start = false;
                        }
                    }
                    else
                    {
                        // A whitespace-only path passes the empty check but fails File.Exists, so
                        // nothing happens. Errors from starting the file are swallowed.
                        if (File.Exists(global::SCM.Properties.Settings.Default.P1ExecutePath))
                        {
                            try
                            {
                                Process.Start(global::SCM.Properties.Settings.Default.P1ExecutePath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    break;
                case WMIEventCode.UserDefine2:
                    // Handles P2 the same way as P1 above, using P2's path, dialog and flag.
                    if (String.IsNullOrEmpty(global::SCM.Properties.Settings.Default.P2ExecutePath))
                    {
                        if (!this.bool_P2Start && !this.bool_P1Start)
                        {
                            this.bool_P2Start = true;
                            P2SettingWnd.P2ExecutePath = global::SCM.Properties.Settings.Default.P2ExecutePath;
                            P2SettingWnd SettingDelegated = new P2SettingWnd();
                            SettingDelegated.SetP2ExecutePath = new P2SettingWnd.P2SettingDelegateMethod(SetP2ExecutePath);
                            SettingDelegated.ShowDialog();
                            CreateNotifyIcon();
                            this.bool_P2Start = false;
                        }
                    }
                    else
                    {
                        if (File.Exists(global::SCM.Properties.Settings.Default.P2ExecutePath))
                        {
                            try
                            {
                                Process.Start(global::SCM.Properties.Settings.Default.P2ExecutePath);
                            }
                            catch
                            {
                            }
                        }
                    }
                    break;

            }
        }
    }
}
