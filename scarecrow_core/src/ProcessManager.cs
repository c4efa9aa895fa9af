/*
 * Launches decoy processes under chosen names by writing an embedded executable to
 * fake_processess\<name>.exe beside this assembly and starting it without a window. Each started
 * process is tracked by id in a dictionary, which stop_process and stop_all_processes use to kill
 * it and delete its file. The finalizer runs stop_all_processes, so the decoys are also stopped
 * when the manager is collected.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Versioning;

namespace scarecrow_core;

[SupportedOSPlatform("windows")]
public class ProcessManager
{
    /// <summary>
    /// Maps each process id to the name it was started under; only entries in this dictionary can
    /// be stopped or listed.
    /// </summary>
    private Dictionary<int, string> scarecrow_processes;

    public ProcessManager()
    {
        scarecrow_processes = new Dictionary<int, string>();
    }

    ~ProcessManager()
    {
        stop_all_processes();
        Trace.WriteLine("ProcessManager() object descroyed", "info");
    }

    /// <summary>
    /// Returns the new process id, or 0 when a process with that name is already running anywhere
    /// on the machine or the start fails. The check runs before any file is written, so a name that
    /// is already running leaves the disk untouched.
    /// </summary>
    public int start_new_process(string process_name)
    {
        Process proc = new Process();

        try
        {
            if (check_process_already_running(process_name))
            {
                Trace.WriteLine($"process with name {process_name} already running", "info");
                return 0;
            }

            string assembly_location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            string new_process_directory = (assembly_location + "\\fake_processess");

            if (!Directory.Exists(new_process_directory))
            {
                Directory.CreateDirectory(new_process_directory);
            }


            string new_process_location = assembly_location + "\\\\fake_processess\\" + process_name + ".exe";

            Trace.WriteLine($"creating exe for process @ {new_process_location}", "info");

            // Overwrites any existing file at that path, so every decoy is a copy of the same
            // executable under a different file name.
            extract_resource("scarecrow_core.Resources.scarecrow_process.exe", new_process_location);


            try
            {
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.FileName = new_process_location;
                proc.StartInfo.CreateNoWindow = true;
                proc.Start();
                int new_proc_id = proc.Id;
                Trace.WriteLine($"-> New process Started: {new_proc_id} | {process_name}.exe", "info");

                scarecrow_processes.Add(new_proc_id, process_name);

                return new_proc_id;


            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Problem starting new process {process_name}, {ex}", "error");
                return 0;
            }
        } finally
        {
            // Disposing the Process object only releases its handle; the started process keeps
            // running and stays tracked by id.
            proc?.Dispose();
        }
    }

    /// <summary>
    /// Kills the process and waits until it has exited so the file is no longer in use. It then
    /// deletes the exe and removes the dictionary entry. Ids not tracked here return false.
    /// </summary>
    public bool stop_process(int process_id) 
    {
        try
        {
            Trace.WriteLine($"Stopping process with ID: {process_id}", "info");
            if (scarecrow_processes.ContainsKey(process_id))
            {
                string scarecrow_proc_dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string proc_path = scarecrow_proc_dir + "\\fake_processess\\" + scarecrow_processes[process_id] + ".exe";

                Process proc_to_kill = Process.GetProcessById(process_id);
                proc_to_kill.Kill();
                proc_to_kill.WaitForExit();

                Trace.WriteLine($"Deleting {proc_path} file", "info");

                File.Delete(proc_path);

                scarecrow_processes.Remove(process_id);

                Trace.WriteLine($"-> process killed: {process_id} | {proc_path}", "info");

                return true;
            }
            else
            {
                Trace.WriteLine($"Tried to kill process {process_id}, but it didnt exist in scarecrow dict", "error");
                return false;
            }
        } catch (Exception ex)
        {
            Trace.WriteLine($"Unable to kill process with id {process_id}, err {ex}", "error");
            return true;
        }
    }

    /// <summary>
    /// stop_process removes entries from the dictionary, so the loop runs over a copy of its keys.
    /// </summary>
    public bool stop_all_processes()
    {
        foreach (int process_id in scarecrow_processes.Keys.ToList())
        {
            stop_process(process_id);
        }

        scarecrow_processes.Clear();

        return true;
    }

    public List<string> get_running_process_names()
    {
        List<string> running_process_names = new List<string>();

        foreach (KeyValuePair<int, string> kvp in scarecrow_processes)
        {
            running_process_names.Add(kvp.Value);
        }

        return running_process_names;
    }

    /// <summary>
    /// GetProcessesByName takes a name without ".exe", which matches how process_name is used to
    /// build the file name.
    /// </summary>
    private bool check_process_already_running(string process_name)
    {
        Process[] running_processes = Process.GetProcessesByName(process_name);

        if (running_processes.Length == 0)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Reads the whole resource into a buffer sized from the stream's length, then writes it out in
    /// one call.
    /// </summary>
    private void extract_resource(string resource, string path)
    {

        using Stream stream = GetType().Assembly.GetManifestResourceStream(resource);
        byte[] buffer = new byte[(int)stream.Length];
        stream.Read(buffer, 0, buffer.Length);
        File.WriteAllBytes(path, buffer);
    }
}
