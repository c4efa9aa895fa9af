/*
 * End-to-end test of start and stop, run under Mono on Linux with decoys found through /proc.
 * After start it checks the decoy processes, the registry artifacts under HKLM, the autostart
 * value and the task. After stop it checks that the decoys, their exe files and the newly made
 * registry branches are gone, while keys that existed before remain. The helpers here are shared
 * with core_tests and tray_tests. The assembly attribute turns off parallel tests, since all of
 * them use the same registry key, task folder and decoy folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using scarecrow_core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace scarecrow_tests
{
    public class protection_tests
    {
        /// <summary>
        /// The test output folder. A process counts as a decoy only if its command line contains
        /// this folder, and make_first_run makes it the current directory.
        /// </summary>
        internal static string output_folder = Path.GetDirectoryName(typeof(protection_tests).Assembly.Location);
        internal static string decoy_folder = Path.Combine(output_folder, "fake_processess");

        /// <summary>
        /// Decoys run through mono, so they are found by the exe path on their command line.
        /// </summary>
        internal static List<string> running_decoys()
        {
            var names = new List<string>();
            // A /proc entry that is not a process, or a process that exits or cannot be read,
            // throws on the cmdline read and is skipped.
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                string cmdline;
                // Arguments in cmdline are separated by NULs. Turning them into spaces gives
                // something like "mono /out/fake_processess/procmon.exe ".
                try { cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' '); }
                catch (Exception) { continue; }
                // The name is the text after "fake_processess" and its separator, trimmed and
                // without ".exe", which gives procmon in the example above.
                int at = cmdline.IndexOf("fake_processess");
                if (at >= 0 && cmdline.Contains(output_folder))
                    names.Add(cmdline.Substring(at + "fake_processess".Length + 1).Trim().Replace(".exe", ""));
            }
            return names;
        }

        internal static bool task_exists()
        {
            // Every TaskService reads the same folder, so a fresh instance sees tasks registered
            // through TaskService.Instance.
            return new TaskService().RootFolder.AllTasks.Any(t => t.Name == "Scarecrow Autostart");
        }

        /// <summary>
        /// The first part of the key's path that does not exist yet: what stop() must delete.
        /// </summary>
        static string first_new_part(string key)
        {
            // Splits on the doubled backslash the config uses. For SOFTWARE\\A\\B, where SOFTWARE
            // exists and A does not, count 1 finds SOFTWARE present and count 2 returns
            // SOFTWARE\\A. A null result means the whole key already existed.
            string[] parts = key.Split(new[] { @"\\" }, StringSplitOptions.None);
            for (int count = 1; count <= parts.Length; count++)
            {
                string part = string.Join(@"\\", parts.Take(count));
                if (Registry.LocalMachine.OpenSubKey(part) is null)
                    return part;
            }
            return null;
        }

        internal static void make_first_run()
        {
            // Relative paths resolve against the output folder. Removing autostart and the task
            // lets the test see start set them again.
            Directory.SetCurrentDirectory(output_folder);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Scarecrow"))
                key.DeleteValue("autostart", false);
            AutoStartup.delete_autostart_schedule_task();
        }

        [Fact]
        public void start_plants_decoys_and_stop_removes_them()
        {
            make_first_run();
            var config = new ConfigManager();
            config.load_config();
            var config_names = config.get_process_names();
            // Computed before start, because afterwards every configured key exists and the first
            // new part could no longer be found.
            var new_parts = config.get_registry_keys().ToDictionary(k => k.Value, k => first_new_part(k.Value));

            var scarecrow = new Scarecrow();
            scarecrow.start();

            Assert.Equal("FREE", scarecrow.license_manager.get_license_level());
            Assert.True(scarecrow.is_running());
            var decoys = running_decoys();
            // Start must fill the process limit exactly, with every name drawn from the config.
            Assert.Equal(Scarecrow.get_process_limit(), decoys.Count);
            Assert.All(decoys, name => Assert.Contains(name, config_names));
            var created = scarecrow.registry_manager.get_running_registry_artifacts().ToList();
            Assert.Equal(Scarecrow.get_registry_artifacts_limit(), created.Count);
            Assert.All(created, key => Assert.NotNull(Registry.LocalMachine.OpenSubKey(key)));
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow").GetValue("autostart"));
            Assert.True(task_exists());

            scarecrow.stop();

            Assert.Empty(running_decoys());
            Assert.All(decoys, name => Assert.False(File.Exists(Path.Combine(decoy_folder, name + ".exe"))));
            foreach (string key in created)
            {
                string new_part = new_parts[key];
                // A key that existed before start must survive stop.
                if (new_part is null)
                {
                    Assert.NotNull(Registry.LocalMachine.OpenSubKey(key));
                    continue;
                }
                // Mono keeps deleted subkeys in its cache, so the new branch is checked at its top.
                Assert.Null(Registry.LocalMachine.OpenSubKey(new_part));
                // The parent of the new branch existed before start and must remain. LastIndexOf
                // gives -1 when the part has no parent.
                int parent_end = new_part.LastIndexOf(@"\\");
                if (parent_end > 0)
                    Assert.NotNull(Registry.LocalMachine.OpenSubKey(new_part.Substring(0, parent_end)));
            }
            // The program's own settings key survives stop.
            Assert.NotNull(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow"));
        }
    }
}
