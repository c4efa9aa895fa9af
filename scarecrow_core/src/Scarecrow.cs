/*
 * Sets up decoy processes and registry keys on Windows. start reads the version and license level,
 * makes sure an autostart value and scheduled task exist, and loads the XML config. It then
 * launches a random subset of the configured process names and creates a random subset of the
 * configured registry keys, each capped by a static limit. stop undoes both through the same
 * manager instances that start used and clears the running flag, which is_running reports.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Runtime.Versioning;


namespace scarecrow_core
{
    [SupportedOSPlatform("windows")]
    public class Scarecrow
    {
        bool running;
        public bool PRO_VERSION;



        /// <summary>
        /// These caps limit how many configured entries start uses, and 0 turns a cap off. With
        /// five process names and a limit of 3, three randomly ordered names are started and the
        /// loop breaks.
        /// </summary>
        private static int PROCESS_LIMIT = 3;
        private static int REGISTRY_LIMIT = 3;

        public ProcessManager process_manager;

        public RegistryManager registry_manager;

        public LicenseManager license_manager;

        ConfigManager config_manager;

        private metrics metric_manager;

        public Scarecrow()
        {
            this.process_manager = new ProcessManager();
            this.config_manager = new ConfigManager();
            this.registry_manager = new RegistryManager();
            // The metrics object is given this instance and is only driven from start, after the
            // processes launch.
            this.metric_manager = new metrics(this);
            this.license_manager = new LicenseManager();
            this.PRO_VERSION = false;
        }

        ~Scarecrow()
        {

        }

        /// <summary>
        /// Because this is async void, callers cannot await it or see when it finishes. Exceptions
        /// thrown outside the two try blocks, such as from the version lookup or the registry
        /// access, are not delivered through a task.
        /// </summary>
        public async void start()
        {


            string scarecrow_version = Assembly
.GetEntryAssembly()
.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
.InformationalVersion;

            Trace.WriteLine($"Scarecrow_core:Scarecrow {scarecrow_version} Started", "info");

            string cwd = System.IO.Directory.GetCurrentDirectory();
            string
                  executableLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            Trace.WriteLine($"CWD: {cwd}", "info");
            Trace.WriteLine($"EWD: {executableLocation}", "info");

            string token = "<LICENSE_TOKEN>";
            // If the token fails, the error is logged and start carries on with whatever level the
            // license manager already holds, which is read just below either way.
            try
            {
                license_manager.set_license_token(token);
            }
            catch (Exception err)
            {
                Trace.WriteLine($"Problem loading license token, staying FREE: {err}", "error");
            }
            Trace.WriteLine($"Scarecrow Version: {license_manager.get_license_level()}", "info");

            if (license_manager.get_license_level() == "PRO")
            {
                PRO_VERSION = true;
                Trace.WriteLine($"PRO_VERSION: {PRO_VERSION}", "info");
            }

            // The key is opened writable so the autostart value can be added. The value and
            // scheduled task are created only when autostart is missing, so an existing value,
            // even 0, is left alone.
            using var runKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Scarecrow", true);

            if (!runKey.GetValueNames().Contains("autostart"))
            {
                Trace.WriteLine("Registry key for autostart not found, creating and initialising it to default: 1", "info");

                runKey.SetValue("autostart", 1);
                AutoStartup.create_autostart_schedule_task();
            }


            // Under a WindowsApps path the config is read from beside the executable; otherwise
            // the relative file name resolves against the current directory logged above.
            if (executableLocation.Contains("WindowsApps"))
            {
                var config_xml_loc = $"{executableLocation}\\scarecrow_conf.xml";
                Trace.WriteLine("Detected scarecrow running as a WinApp", "info");
                config_manager.load_config(config_xml_loc);

            }
            else
            {
                config_manager.load_config("scarecrow_conf.xml");

            }



            Trace.WriteLine("launching scarecrow processes", "info");
            try
            {
                int proc_cnt = 0;

                var r = new Random();
                // Ordering by a fresh random number shuffles the names, so while a limit is in
                // force each run launches a different subset.
                foreach (var ent in config_manager.get_process_names().OrderBy(x => r.Next()))

                {

                    process_manager.start_new_process(ent);
                    proc_cnt += 1;
                    if (PROCESS_LIMIT != 0 && proc_cnt >= PROCESS_LIMIT)
                    {
                        Trace.WriteLine($"Process Limit hit", "info");
                        break;
                    }

                }


                // This is reached only if every launch succeeded. A throw skips this flag and the
                // metrics task, while processes already started keep running.
                this.running = true;

                // This task is not awaited, so metrics reporting runs in the background and start
                // moves straight on to the registry entries.
                Task.Run(async () =>
                {

                    await metric_manager.report_metric_data();


                });


            }
            catch (Exception err)
            {
                Trace.WriteLine($"Error starting new process, {err}", "error");
            }


            Trace.WriteLine("launching scarecrow registry entries", "info");

            try
            {
                int registry_cnt = 0;
                var r = new Random();
                foreach (var ent in config_manager.get_registry_keys().OrderBy(x => r.Next()))

                {
                    // Each pair's Key is passed as the root and its Value as the key path, and the
                    // pairs are shuffled and capped the same way as the processes.
                    string registry_root = ent.Key;
                    string registry_key = ent.Value;
                    registry_manager.create_registry_key(registry_root, registry_key);
                    registry_cnt += 1;

                    if (REGISTRY_LIMIT != 0 && registry_cnt >= REGISTRY_LIMIT)
                    {
                        Trace.WriteLine($"Registry Limit hit", "info");
                        break;
                    }
                }




            }
            catch (Exception err)
            {
                Trace.WriteLine($"Problem creating registry entries: {err}", "error");
            }
        }



        public void stop()
        {
            Trace.WriteLine("Scarecrow_core:Scarecrow Stopped called", "info");
            Trace.WriteLine("Stopping all processes", "info");

            // Processes are stopped before registry keys are deleted, and running is cleared last.
            this.process_manager.stop_all_processes();


            Trace.WriteLine("Deleting all registry entries", "info");
            this.registry_manager.delete_all_registry_keys();

            this.running = false;
        }


        public bool is_running()
        {
            if (running == true)
            {
                return true;
            }

            return false;
        }
        /// <summary>
        /// These are static, so callers can read the caps without an instance.
        /// </summary>
        public static int get_process_limit()
        {
            return PROCESS_LIMIT;
        }
        public static int get_registry_artifacts_limit()
        {
            return REGISTRY_LIMIT;
        }
    }
}
