// Stand-in for the Windows Task Scheduler service, which is not there off Windows.
// It keeps each registered task as a plain text file named after the task, in the folder
// that TASKSCHEDULER_DIR names (else TaskScheduler under the temp path), and starts no process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public enum TaskCreation { CreateOrUpdate }

    public enum TaskLogonType { ServiceAccount }

    public class TaskService : IDisposable
    {
        internal static string Folder =>
            Environment.GetEnvironmentVariable("TASKSCHEDULER_DIR") ?? Path.Combine(Path.GetTempPath(), "TaskScheduler");

        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        public Task FindTask(string name) =>
            File.Exists(Path.Combine(Folder, name)) ? new Task(Path.Combine(Folder, name)) : null;

        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType,
            string userId, string password, TaskLogonType logonType)
        {
            Directory.CreateDirectory(TaskService.Folder);
            var lines = new List<string>
            {
                "Description=" + definition.RegistrationInfo.Description,
                "DisallowStartIfOnBatteries=" + definition.Settings.DisallowStartIfOnBatteries,
                "ExecutionTimeLimit=" + definition.Settings.ExecutionTimeLimit,
                "RestartCount=" + definition.Settings.RestartCount,
                "RestartInterval=" + definition.Settings.RestartInterval,
            };
            lines.AddRange(definition.Triggers.Select(trigger => "Trigger=" + trigger.GetType().Name));
            lines.AddRange(definition.Actions.Select(action =>
                "Action=" + action.Path + "|" + action.Arguments + "|" + action.WorkingDirectory));
            lines.Add("UserId=" + userId);
            lines.Add("LogonType=" + logonType);
            lines.Add("State=Ready");
            string file = Path.Combine(TaskService.Folder, path);
            File.WriteAllLines(file, lines);
            return new Task(file);
        }

        public void DeleteTask(string name)
        {
            File.Delete(Path.Combine(TaskService.Folder, name));
        }
    }

    public class Task
    {
        private readonly string _file;

        internal Task(string file) => _file = file;

        public void Run() => SetState("Running");

        public void Stop() => SetState("Ready");

        private void SetState(string state) =>
            File.WriteAllLines(_file, File.ReadAllLines(_file).Select(line => line.StartsWith("State=") ? "State=" + state : line));
    }

    public class TaskDefinition
    {
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public TaskSettings Settings { get; } = new TaskSettings();
        public List<BootTrigger> Triggers { get; } = new List<BootTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; }
        public TimeSpan ExecutionTimeLimit { get; set; }
        public int RestartCount { get; set; }
        public TimeSpan RestartInterval { get; set; }
    }

    public class BootTrigger
    {
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; }
    }
}
