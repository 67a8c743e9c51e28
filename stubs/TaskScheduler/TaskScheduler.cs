// Stand-in for the Windows Task Scheduler and its TaskScheduler package, for machines without that
// service. Each registered task is one XML file, <task name>.xml, in the folder that TASKSCHEDULER_DIR
// names (else TaskScheduler in the temp folder). Nothing runs the tasks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 1, Monday = 2, Tuesday = 4, Wednesday = 8, Thursday = 16, Friday = 32, Saturday = 64, AllDays = 127
    }

    public enum TaskRunLevel { LUA, Highest }
    public enum TaskCreation { CreateOrUpdate = 6 }
    public enum TaskLogonType { Group = 4 }
    public enum TaskState { Ready = 3, Running = 4 }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder(
            Environment.GetEnvironmentVariable("TASKSCHEDULER_DIR") ?? Path.Combine(Path.GetTempPath(), "TaskScheduler"));

        public TaskDefinition NewTask() => new TaskDefinition();

        /// <summary>
        /// Releases nothing in this stub, whereas the real TaskService closes its connection to the
        /// scheduler service.
        /// </summary>
        public void Dispose() { }
    }

    public class TaskDefinition
    {
        public TaskSettings Settings { get; } = new TaskSettings();
        public TaskRegistrationInfo RegistrationInfo { get; } = new TaskRegistrationInfo();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class TaskSettings
    {
        public ProcessPriorityClass Priority { get; set; } = ProcessPriorityClass.Normal;
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    public class TaskRegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TaskPrincipal
    {
        public TaskRunLevel RunLevel { get; set; }
    }

    public abstract class Trigger
    {
        public bool Enabled { get; set; } = true;
    }

    public class LogonTrigger : Trigger
    {
        public string UserId { get; set; }
    }

    public class RegistrationTrigger : Trigger
    {
        public TimeSpan Delay { get; set; }
    }

    public class WeeklyTrigger : Trigger
    {
        public WeeklyTrigger(DaysOfTheWeek daysOfWeek, short weeksInterval)
        {
            DaysOfWeek = daysOfWeek;
            WeeksInterval = weeksInterval;
        }

        public DateTime StartBoundary { get; set; } = DateTime.Now;
        public DaysOfTheWeek DaysOfWeek { get; set; }
        public short WeeksInterval { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    public class Task
    {
        internal Task(string name) { Name = name; }

        public string Name { get; }
        /// <summary>
        /// Always Ready in this stub, whereas the real Task reports the task's current state in the
        /// scheduler.
        /// </summary>
        public TaskState State => TaskState.Ready;

        /// <summary>
        /// Does nothing in this stub, whereas the real Stop ends the running instance of the task.
        /// </summary>
        public void Stop() { }
    }

    public class TaskFolder
    {
        private readonly string directory;

        internal TaskFolder(string directory)
        {
            this.directory = directory;
            Directory.CreateDirectory(directory);
        }

        /// <summary>
        /// createType, password and sddl have no effect in this stub, which just writes or
        /// overwrites the file; the real call passes them to the scheduler.
        /// </summary>
        public Task RegisterTaskDefinition(string path, TaskDefinition definition, TaskCreation createType,
            string userId, string password, TaskLogonType logonType, string sddl)
        {
            new XElement("Task", new XAttribute("UserId", userId ?? ""), new XAttribute("LogonType", logonType),
                ToXml(definition.RegistrationInfo), ToXml(definition.Principal), ToXml(definition.Settings),
                new XElement("Triggers", definition.Triggers.Select(ToXml)),
                new XElement("Actions", definition.Actions.Select(ToXml))).Save(FileOf(path));
            return new Task(path);
        }

        public Task[] GetTasks(Regex filter) =>
            Directory.GetFiles(directory, "*.xml").Select(Path.GetFileNameWithoutExtension)
                .Where(name => filter.IsMatch(name)).Select(name => new Task(name)).ToArray();

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            if (exceptionOnNotExists && !File.Exists(FileOf(name)))
            {
                throw new FileNotFoundException("No task named " + name, FileOf(name));
            }
            File.Delete(FileOf(name));
        }

        private string FileOf(string name) => Path.Combine(directory, name + ".xml");

        // One element named after the object's type, with an attribute for each of its properties.
        private static XElement ToXml(object value) => new XElement(value.GetType().Name,
            value.GetType().GetProperties().Select(p => new XAttribute(p.Name, p.GetValue(value) ?? "")));
    }
}
