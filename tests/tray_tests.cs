/*
 * Runs the tray's message loop and the settings window against the live system. The first test
 * hooks Application.Idle, so that once the loop is up and idle it records whether protection runs
 * and how many decoys exist, then exits. Afterwards it checks the log and that exiting removed the
 * decoys. The second test builds the settings window over a started Scarecrow and clears the
 * start-at-logon box from code.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using scarecrow_core;
using Xunit;

namespace scarecrow_tests
{
    public class tray_tests
    {
        [Fact]
        public void tray_logs_and_protects_until_exit()
        {
            Directory.SetCurrentDirectory(protection_tests.output_folder);
            string log_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "scarecrow", "scarecrow_log.txt");
            bool running = false;
            int decoys = 0;
            EventHandler check_then_exit = null;
            check_then_exit = (sender, e) =>
            {
                // Idle fires each time the queue empties, so the handler unhooks itself first to
                // run only once.
                Application.Idle -= check_then_exit;
                running = scarecrow_tray.scarecrow_tray.scarecrow.is_running();
                decoys = protection_tests.running_decoys().Count;
                Application.Exit();
            };
            Application.Idle += check_then_exit;

            Application.Run(new scarecrow_tray.scarecrow_tray());

            Assert.True(running);
            Assert.Equal(Scarecrow.get_process_limit(), decoys);
            string log = File.ReadAllText(log_path);
            Assert.Contains("Problem with auto Update", log);
            Assert.Contains("Scarecrow Version: FREE", log);
            Assert.Contains("Process Limit hit", log);
            Assert.Empty(protection_tests.running_decoys());
        }

        [Fact]
        public void settings_lists_decoys_and_clearing_start_at_logon_turns_it_off()
        {
            protection_tests.make_first_run();
            var scarecrow = new Scarecrow();
            scarecrow.start();
            try
            {
                var settings = new scarecrow_tray.scarecrow_settings(scarecrow);
                // OfType keeps the order in which the window added its controls, so the process
                // list comes first and the registry list second.
                var lists = settings.Controls.OfType<ListBox>().ToList();
                Assert.Equal(scarecrow.process_manager.get_running_process_names(), lists[0].Items.Cast<string>());
                Assert.Equal(scarecrow.registry_manager.get_running_registry_artifacts(), lists[1].Items.Cast<string>());
                Assert.Equal(Scarecrow.get_process_limit(), lists[0].Items.Count);
                var start_at_logon = settings.Controls.OfType<CheckBox>().Single();
                Assert.True(start_at_logon.Checked);

                // Setting Checked from code raises CheckedChanged, which takes the path that turns
                // start at logon off.
                start_at_logon.Checked = false;

                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow").GetValue("autostart"));
                Assert.False(protection_tests.task_exists());
            }
            finally
            {
                // Stops protection even when an assertion fails, so no decoys carry over into
                // other tests.
                scarecrow.stop();
            }
        }
    }
}
