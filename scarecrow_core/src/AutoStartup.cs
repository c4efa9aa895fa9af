/*
 * Turns Scarecrow's start-at-logon behaviour on and off in two separate ways: an "autostart" value
 * under HKLM\SOFTWARE\Scarecrow and a Task Scheduler task named "Scarecrow Autostart". The public
 * create and delete methods first look for the task by name. They then call a private helper that
 * registers or removes it, and report the outcome as a bool. A task that already exists on create,
 * or is already gone on delete, counts as success. The registry switches only overwrite the flag
 * when the value is already present, so they never add it.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Diagnostics;

namespace scarecrow_core
{
    public static class AutoStartup
    {
        /// <summary>
        /// Opens the key for writing. The flag becomes 1 only if a value named "autostart" already
        /// exists; otherwise nothing changes.
        /// </summary>
        public static void autostart_registry_on()
        {
            using RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow", true);

            if (reg.GetValueNames().Contains("autostart"))
            {
                Trace.WriteLine("Setting registry autostart to 1 - ON", "info");
                reg.SetValue("autostart", 1);
            }
        }
        /// <summary>
        /// Works like autostart_registry_on but writes 0, and it also leaves the key untouched when
        /// the value is absent.
        /// </summary>
        public static void autostart_registry_off()
        {
            using RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Scarecrow", true);

            if (reg.GetValueNames().Contains("autostart"))
            {
                Trace.WriteLine("Setting registry autostart to 0 - OFF", "info");
                reg.SetValue("autostart", 0);
            }
        }
        /// <summary>
        /// Calling this twice is harmless: it returns true when the task is newly registered and
        /// also when a task with that name already exists. It returns false only when create_task
        /// caught an exception.
        /// </summary>
        public static bool create_autostart_schedule_task()
        {
            if (!scarecrow_startup_task_exists())
            {
                if (create_task())
                {
                    Trace.WriteLine("AutoStartup of scarecrow schedule tasked created", "info");
                    return true;
                }
                else
                {
                    Trace.WriteLine("Tried to enable autostart schedule task, but there was a problem.", "error");
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("AutoStartup of scarecrow scheduled task **already** enabled", "info");
                return true;
            }
        }
        /// <summary>
        /// Returns true when the task is deleted or was never there, and false only when
        /// delete_task caught an exception.
        /// </summary>
        public static bool delete_autostart_schedule_task()
        {
            if (scarecrow_startup_task_exists())
            {
                if (delete_task())
                {
                    Trace.WriteLine("AutoStartup scheduled task deleted", "info");
                    return true;
                }
                else
                {
                    Trace.WriteLine("Tried to delete autostartup scheduled task, but there was a problem..", "error");
                    return false;
                }
            }
            else
            {
                Trace.WriteLine("AutoStartup scheduled task disabled (Couldnt find it)", "info");
                return true;
            }
        }

        /// <summary>
        /// The match is on the exact task name, the same string that create_task registers and
        /// delete_task removes; changing it in one place alone breaks the other two.
        /// </summary>
        private static bool scarecrow_startup_task_exists()
        {
            if (TaskService.Instance.RootFolder.AllTasks.Any(t => t.Name == "Scarecrow Autostart"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a task that starts the tray executable from its fixed install path at logon and
        /// keeps running on battery power. Any exception during building or registration is logged
        /// and turned into false.
        /// </summary>
        private static bool create_task()
        {
            try
            {
                TaskDefinition td = TaskService.Instance.NewTask();
                td.RegistrationInfo.Author = "Fieldguard.example";
                td.RegistrationInfo.Description = "Automatically runs cyber scarecrow on startup";
                // Highest asks Task Scheduler to run the action with the user's full elevated
                // token rather than a filtered one.
                td.Principal.RunLevel = TaskRunLevel.Highest;
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;

                // A LogonTrigger with no user set fires when any user logs on.
                LogonTrigger logon_trigger = new LogonTrigger();
                td.Triggers.Add(logon_trigger);

                ExecAction exec_action = new ExecAction();
                exec_action.Path = @"C:\Program Files\Cyber Scarecrow\scarecrow_tray.exe";
                exec_action.WorkingDirectory = @"C:\Program Files\Cyber Scarecrow";
                td.Actions.Add(exec_action);

                TaskService.Instance.RootFolder.RegisterTaskDefinition(@"Scarecrow Autostart", td);
                Trace.WriteLine("Scarecrow auto start task created sucessfully", "info");

                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Probelm creating scarecrow auto start task:: {ex}", "error");
                return false;
            }

        }

        private static bool delete_task()
        {
            bool status;
            // The existence check is repeated here, so calling this helper on a missing task logs
            // and returns true instead of attempting the delete.
            if (TaskService.Instance.RootFolder.AllTasks.Any(t => t.Name == "Scarecrow Autostart"))
            {
                try
                {
                    TaskService.Instance.RootFolder.DeleteTask(@"Scarecrow Autostart");
                    Trace.WriteLine("Scarecrow auto start task sucessfully deleted", "info");
                    status = true;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"Issue deleting scarecrow auto startup task: {ex}", "error");
                    status = false;
                }
            }
            else
            {
                Trace.WriteLine("Tried to delete scarecrow auto start task, but it didnt exist.", "info");
                return true;
            }
            return status;
        }




    }
}
