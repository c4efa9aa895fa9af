// Stand-in for the Windows Task Scheduler (the TaskScheduler package), which these machines lack:
// only the members that AutoStartup uses. Each registered task is kept as a file in one folder,
// so that a task's existence and its deletion hold across runs. Nothing is ever run at logon.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService
    {
        public static TaskService Instance { get; } = new TaskService();

        public TaskFolder RootFolder { get; } = new TaskFolder(Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "scheduled_tasks"));

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }
    }

    public class TaskFolder
    {
        private readonly string folder;

        public TaskFolder(string folder)
        {
            this.folder = folder;
        }

        public IEnumerable<Task> AllTasks =>
            Directory.Exists(folder) ? Directory.GetFiles(folder).Select(f => new Task(Path.GetFileName(f))).ToList() : new List<Task>();

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(folder);
            // Writes the definition's fields as lines of a text file named by the path, while the
            // library registers the task with the Windows Task Scheduler.
            File.WriteAllLines(Path.Combine(folder, path), new[] {
                definition.RegistrationInfo.Author,
                definition.RegistrationInfo.Description,
                $"run level: {definition.Principal.RunLevel}",
                $"triggers: {definition.Triggers.Count} at logon" }
                .Concat(definition.Actions.Select(a => $"{a.WorkingDirectory}> {a.Path}")));
            return new Task(path);
        }

        public void DeleteTask(string name)
        {
            string file = Path.Combine(folder, name);
            if (!File.Exists(file))
                throw new FileNotFoundException($"No task named {name}", file);
            File.Delete(file);
        }
    }

    public class Task
    {
        public Task(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();
        public List<LogonTrigger> Triggers { get; } = new List<LogonTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Author { get; set; }
        public string Description { get; set; }
    }

    public enum TaskRunLevel { LUA, Highest }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    /// <summary>
    /// This logon trigger has no members, unlike the library's LogonTrigger, which carries a user
    /// id and a delay.
    /// </summary>
    public class LogonTrigger
    {
    }

    /// <summary>
    /// Only a path and a working directory are kept here, while the library's ExecAction also takes
    /// arguments.
    /// </summary>
    public class ExecAction
    {
        public string Path { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
