/*
 * A fixed-size dialog that reads a running Scarecrow's state once, when it is built: whether
 * protection runs, the decoy process names and registry keys against their static limits, and the
 * licence level, type and holder. The start-at-logon box is the one control wired to a handler,
 * and that handler turns the autostart registry value and the scheduled task on or off together
 * through AutoStartup.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using scarecrow_core;

namespace scarecrow_tray {
    /// <summary>
    /// Shows the state of the running protection: its decoys, the licence and start at logon.
    /// </summary>
    public class scarecrow_settings : Form {
        private Scarecrow scarecrow;
        private Label StatusLabel;
        private Label ProcessesLabel;
        private ListBox ProcessesList;
        private Label RegistryLabel;
        private ListBox RegistryList;
        private Label LicenseLabel;
        private CheckBox AutostartCheckBox;

        /// <summary>
        /// The controls must exist before show_state writes into them, so the layout is built
        /// first.
        /// </summary>
        public scarecrow_settings(Scarecrow scarecrow) {
            this.scarecrow = scarecrow;
            InitializeComponent();
            show_state();
        }

        private void InitializeComponent() {
            StatusLabel = new Label();
            ProcessesLabel = new Label();
            ProcessesList = new ListBox();
            RegistryLabel = new Label();
            RegistryList = new ListBox();
            LicenseLabel = new Label();
            AutostartCheckBox = new CheckBox();
            SuspendLayout();

            StatusLabel.Location = new System.Drawing.Point(12, 12);
            StatusLabel.Size = new System.Drawing.Size(460, 20);

            ProcessesLabel.Location = new System.Drawing.Point(12, 40);
            ProcessesLabel.Size = new System.Drawing.Size(460, 20);
            ProcessesList.Location = new System.Drawing.Point(12, 62);
            ProcessesList.Size = new System.Drawing.Size(460, 60);

            RegistryLabel.Location = new System.Drawing.Point(12, 130);
            RegistryLabel.Size = new System.Drawing.Size(460, 20);
            RegistryList.Location = new System.Drawing.Point(12, 152);
            RegistryList.Size = new System.Drawing.Size(460, 60);

            LicenseLabel.Location = new System.Drawing.Point(12, 222);
            LicenseLabel.Size = new System.Drawing.Size(460, 20);

            AutostartCheckBox.Location = new System.Drawing.Point(12, 250);
            AutostartCheckBox.Size = new System.Drawing.Size(460, 24);
            AutostartCheckBox.Text = "Start at logon";

            ClientSize = new System.Drawing.Size(484, 286);
            Controls.AddRange(new Control[] {
                StatusLabel, ProcessesLabel, ProcessesList, RegistryLabel, RegistryList, LicenseLabel, AutostartCheckBox
            });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Text = "Scarecrow Settings";
            Icon = global::scarecrow_tray.Properties.Resources.scarecrow_icon;
            ResumeLayout(false);
        }

        /// <summary>
        /// Runs once, from the constructor. The box is checked only when autostart under
        /// HKLM\SOFTWARE\Scarecrow holds the integer 1: a missing key or value, a 0, or the string
        /// "1" all leave it clear, because Equals compares against a boxed int.
        /// </summary>
        private void show_state() {
            StatusLabel.Text = scarecrow.is_running() ? "Protection is running" : "Protection is not running";

            var process_names = scarecrow.process_manager.get_running_process_names();
            ProcessesLabel.Text = $"Decoy processes: {process_names.Count} of {Scarecrow.get_process_limit()}";
            ProcessesList.Items.AddRange(process_names.ToArray());

            var registry_keys = scarecrow.registry_manager.get_running_registry_artifacts();
            RegistryLabel.Text = $"Decoy registry keys: {registry_keys.Count} of {Scarecrow.get_registry_artifacts_limit()}";
            RegistryList.Items.AddRange(registry_keys.ToArray());

            LicenseLabel.Text = $"Licence: {scarecrow.license_manager.get_license_level()}, " +
                $"type: {scarecrow.license_manager.get_license_type()}, " +
                $"issued to: {scarecrow.license_manager.get_license_issued_to()}";

            // The handler is attached after the first value, so showing the window changes nothing.
            AutostartCheckBox.Checked = Equals(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow")?.GetValue("autostart"), 1);
            AutostartCheckBox.CheckedChanged += new EventHandler(AutostartCheckBox_CheckedChanged);
        }

        /// <summary>
        /// Checking sets both the registry value and the scheduled task, and clearing removes both.
        /// Nothing AutoStartup returns is read here.
        /// </summary>
        private void AutostartCheckBox_CheckedChanged(object sender, EventArgs e) {
            if (AutostartCheckBox.Checked) {
                AutoStartup.autostart_registry_on();
                AutoStartup.create_autostart_schedule_task();
            } else {
                AutoStartup.autostart_registry_off();
                AutoStartup.delete_autostart_schedule_task();
            }
        }
    }
}
