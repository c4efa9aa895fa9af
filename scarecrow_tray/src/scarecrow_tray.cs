/*
 * Runs a tray-only application around one scarecrow_core.Scarecrow instance. The constructor
 * starts a fresh log file, requests an update check, creates and starts the Scarecrow, and shows a
 * tray icon with a menu. Double-click or Settings opens one settings form on the shared instance,
 * and Quit confirms before exiting, after which the exit handler stops Scarecrow and closes the
 * log.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using AutoUpdaterDotNET;

namespace scarecrow_tray {
    public class scarecrow_tray : ApplicationContext {
        private NotifyIcon TrayIcon;
        private ContextMenuStrip TrayIconContextMenu;
        private ToolStripMenuItem CloseMenuItem;
        private ToolStripMenuItem SettingsMenuItem;
        public static scarecrow_core.Scarecrow scarecrow;

        public scarecrow_tray() {
            var logpath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+ "\\scarecrow\\scarecrow_log.txt";
            Directory.CreateDirectory(Path.GetDirectoryName(logpath));
            // Deleting the old log keeps only the current session's output.
            if(File.Exists(logpath))
                 File.Delete(logpath);
            // Written before the file listener is added, so this line does not reach the log file.
            Trace.WriteLine("Logfile: "+ logpath, "info");
            TextWriterTraceListener logfile = new TextWriterTraceListener(logpath);
            logfile.TraceOutputOptions = TraceOptions.Timestamp;
            Trace.Listeners.Add(logfile);
            Trace.AutoFlush = true;
            // A failed update check is only logged, and startup continues.
            try { 
                Trace.WriteLine("Calling auto update service, https://update.tray-app.example/AutoUpdater.xml ", "info");
                AutoUpdater.InstalledVersion = new Version("0.1.6");
                AutoUpdater.Start("https://update.tray-app.example/AutoUpdater.xml");
            } catch(Exception err) {
                Trace.WriteLine($"Problem with auto Update: {err}", "error");
            }
            Trace.WriteLine("Launching Scarecrow", "info");
            // Kept static so the settings forms and the exit handler share this one instance.
            scarecrow = new scarecrow_core.Scarecrow();
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
            InitializeComponent();
            TrayIcon.Visible = true;
            scarecrow.start();
        }

        ~scarecrow_tray() {
            Trace.WriteLine("scarecrow stop", "info");
            scarecrow.stop();
        }

        private void InitializeComponent() {
            TrayIcon = new NotifyIcon();
            TrayIcon.BalloonTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            TrayIcon.BalloonTipText = "I'm making your computer look rather scary to malware. Learn more @ tray-app.example";
            TrayIcon.BalloonTipTitle = "Scarecrow";
            TrayIcon.Text = "Scarecrow, scaring off all the malware.";
            TrayIcon.Icon = global::scarecrow_tray.Properties.Resources.scarecrow_icon;
            TrayIcon.DoubleClick += new EventHandler(TrayIcon_DoubleClick);

            TrayIconContextMenu = new ContextMenuStrip();
            CloseMenuItem = new ToolStripMenuItem();
            SettingsMenuItem = new ToolStripMenuItem();
            TrayIconContextMenu.SuspendLayout();
            
            // 
            // TrayIconContextMenu
            // 
            TrayIconContextMenu.Items.AddRange(new ToolStripItem[]
            {
                this.SettingsMenuItem,
                this.CloseMenuItem                
            });
            TrayIconContextMenu.Name = "TrayIconContextMenu";
            TrayIconContextMenu.Size = new System.Drawing.Size(153, 70);
            // 
            // CloseMenuItem
            // 
            CloseMenuItem.Name = "CloseMenuItem";
            CloseMenuItem.Size = new System.Drawing.Size(152, 22);
            CloseMenuItem.Text = "Quit";
            CloseMenuItem.Click += new System.EventHandler(CloseMenuItem_Click);
            TrayIconContextMenu.ResumeLayout(false);
            
            TrayIcon.ContextMenuStrip = TrayIconContextMenu;
            
            // 
            // SettingsMenuItem
            // 
            SettingsMenuItem.Name = "Settings";
            SettingsMenuItem.Size = new System.Drawing.Size(152, 22);
            SettingsMenuItem.Text = "Settings";
            SettingsMenuItem.Click += new System.EventHandler(SettingsMenuItem_Click);
        }

        private void OnApplicationExit(object sender, EventArgs e) {
            Trace.WriteLine("scarecrow stop", "info");
            scarecrow.stop();
            TrayIcon.Visible = false;
            // Assumes the log file listener sits at index 1, after the default listener.
            Trace.Listeners[1].Close();
            Trace.Listeners[1].Dispose();
            Trace.Listeners.Clear();
        }

        private void TrayIcon_DoubleClick(Object sender, EventArgs e){
           // Only one settings form may be open, so a repeated request is ignored.
           if (Application.OpenForms.OfType<scarecrow_settings>().Any())
                return;
            var frm = new scarecrow_settings(scarecrow);
            frm.Show();
        }
        
        private void SettingsMenuItem_Click(Object sender, EventArgs e){
            if (Application.OpenForms.OfType<scarecrow_settings>().Any())
                return;
            var frm = new scarecrow_settings(scarecrow);
            frm.Show();
        }

        private void CloseMenuItem_Click(Object sender, EventArgs e){
            // Button2 makes No the default, so pressing Enter does not quit.
            if (MessageBox.Show("Exit Scarecrow?", "Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.Yes){
                Application.Exit();
            }
        }
    }
}
