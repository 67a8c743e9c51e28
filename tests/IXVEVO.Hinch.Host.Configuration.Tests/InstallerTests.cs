/*
 * Runs the installer against the task scheduler stub, whose tasks become XML files in a fresh
 * temporary folder for each test. Commit drives Install then Commit on a fresh copy of the built
 * config, and Register and TaskNames create and list stub tasks. The uninstall test runs
 * InstallHost under mono in a child process.
 */
using IXVEVO.Hinch.Host.Configuration.Util;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;
using InstallContext = System.Configuration.Install.InstallContext;

namespace IXVEVO.Hinch.Host.Configuration.Tests
{
    // One class, so that no two of these tests share TASKSCHEDULER_DIR at once.
    public class InstallerTests
    {
        private const string Config = "HPDisplayService.exe.config";
        private static readonly string BuildOutput = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new folder for each test, since xUnit constructs the class again for each one.
        /// </summary>
        private readonly string tasks = NewFolder();
        /// <summary>
        /// Each Commit sets this, and ServerAddressPath reads the config that the latest call
        /// copied.
        /// </summary>
        private string target;

        public InstallerTests()
        {
            // The stub's TaskService reads this variable each time it is constructed, so it must
            // be set before any task call.
            Environment.SetEnvironmentVariable("TASKSCHEDULER_DIR", tasks);
        }

        [Fact]
        public void CommitWritesSchemeAndAddressAndRegistersTask()
        {
            Assert.Equal("wss://localhost:8080/HPHinchHostListener", Commit("SecureConnection=True"));
            var task = XDocument.Load(Path.Combine(tasks, "DisplayServiceTask.xml")).Root;
            Assert.Equal(target + @"\HPDisplayService.exe", task.Element("Actions").Element("ExecAction").Attribute("Path").Value);
            Assert.Equal(3, task.Element("Triggers").Elements().Count());

            Assert.Equal("ws://localhost:8080/HPHinchHostListener", Commit("SecureConnection=false"));

            // target already names that call's new folder when it throws, so the next line reads
            // that call's config copy.
            Assert.Throws<NullReferenceException>(() => Commit());
            Assert.Equal("ws://localhost/HPHinchHostListener", ServerAddressPath());
        }

        [Fact]
        public void DeleteSchedulerWithNameRemovesMatchingTasks()
        {
            Register("DisplayServiceTask", "DisplayServiceTask2", "OtherTask");
            var installer = new Installer();
            // DisplayServiceTask2 is removed too, so matching is not exact; the repeat call finds
            // nothing left and returns false.
            Assert.True(installer.DeleteSchedulerWithName("DisplayServiceTask"));
            Assert.Equal(new[] { "OtherTask" }, TaskNames());
            Assert.False(installer.DeleteSchedulerWithName("DisplayServiceTask"));
        }

        [Fact]
        public void UninstallStopsServiceAndRemovesTasksAndFiles()
        {
            var install = NewFolder();
            // Only the configuration assembly may remain after uninstall, so these files,
            // extra.txt and the sub folder must all be deleted.
            foreach (var file in new[] { "IXVEVO.Hinch.Host.Configuration.dll", "NLog.dll", "Microsoft.Win32.TaskScheduler.dll", Config, "InstallHost.exe" })
            {
                File.Copy(Path.Combine(BuildOutput, file), Path.Combine(install, file));
            }
            File.WriteAllText(Path.Combine(install, "extra.txt"), "");
            Directory.CreateDirectory(Path.Combine(install, "sub"));
            Register("DisplayServiceTask", "DisplayInitialServiceTask", "OtherTask");
            // sleep, copied under the service's name, keeps a process named HPDisplayService
            // running for 30 seconds.
            File.Copy("/bin/sleep", Path.Combine(install, "HPDisplayService"));
            var service = Start(Path.Combine(install, "HPDisplayService"), "30");

            Start("mono", $"\"{install}/InstallHost.exe\" /u \"{install}/IXVEVO.Hinch.Host.Configuration.dll\"").WaitForExit();

            // Exiting within 5 seconds, well before the sleep ends, shows that the uninstall
            // stopped the process.
            Assert.True(service.WaitForExit(5000));
            Assert.Equal(new[] { "IXVEVO.Hinch.Host.Configuration.dll" }, Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
            Assert.Equal(new[] { "OtherTask" }, TaskNames());
        }

        /// <summary>
        /// Each call gets a new target folder and config copy, and a context built from the given
        /// pairs plus a fixed ServerAddress and targetdir, as InstallHost builds one.
        /// </summary>
        private string Commit(params string[] parameters)
        {
            target = NewFolder();
            File.Copy(Path.Combine(BuildOutput, Config), Path.Combine(target, Config));
            var installer = new Installer
            {
                Context = new InstallContext(null, parameters.Concat(new[] { "ServerAddress=localhost:8080", "targetdir=" + target }).ToArray())
            };
            var state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
            return ServerAddressPath();
        }

        private string ServerAddressPath() => XDocument.Load(Path.Combine(target, Config)).Descendants("value").Single().Value;

        /// <summary>
        /// Registers empty definitions, which the stub saves as &lt;name&gt;.xml files in the tasks
        /// folder.
        /// </summary>
        private static void Register(params string[] names)
        {
            using (var taskService = new TaskService())
            {
                foreach (var name in names)
                {
                    taskService.RootFolder.RegisterTaskDefinition(name, taskService.NewTask(), TaskCreation.CreateOrUpdate, null, null, TaskLogonType.Group, null);
                }
            }
        }

        private static string[] TaskNames()
        {
            using (var taskService = new TaskService())
            {
                // An empty pattern matches every name.
                return taskService.RootFolder.GetTasks(new Regex("")).Select(task => task.Name).ToArray();
            }
        }

        private static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// With UseShellExecute off, the child inherits this process's environment,
        /// TASKSCHEDULER_DIR included.
        /// </summary>
        private static Process Start(string file, string arguments) =>
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
    }
}
