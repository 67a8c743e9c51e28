using IXVEVO.Displays.Log;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;


namespace IXVEVO.Hinch.Host.Configuration.Util
{
    [System.ComponentModel.RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        #region Constants
        internal const string LocalAppData = "LocalAppData";
        /// <summary>
        /// Appended directly to the local application data folder path, which is why it starts with
        /// a backslash.
        /// </summary>
        private const string LogPath = @"\IXVEVO\IXVEVO Display Service";
        private const string LogFileName = "HPInstallerLog.log";
        /// <summary>
        /// Process name without extension, as Process.GetProcessesByName expects in
        /// KillRunningProcess.
        /// </summary>
        private const string HostServiceProcessName = "HPDisplayService";
        /// <summary>
        /// Also used as an unanchored regular expression in DeleteSchedulerWithName, so any
        /// root-folder task whose name contains this text is removed on uninstall.
        /// </summary>
        private const string HostServiceTaskName = "DisplayServiceTask";
        private const string HostInitialServiceTaskName = "DisplayInitialServiceTask";
        private const string logRegPath = "SOFTWARE\\IXVEVO";
        private const string displays = "DisplayService";
        private const string logLevel = "LogLevel";
        #endregion Constants


        #region Fields
        string secureConnection;
        /// <summary>
        /// Static so the static helpers can log; each new Installer replaces it, and every use is
        /// null-conditional in case it was never set.
        /// </summary>
        private static ILogger logger = null;

        #endregion
        #region ctor
        public Installer()
        {
            InitializeComponent();
            // Log files go to the IXVEVO Display Service folder under the current user's local
            // application data.
            logger = new NLogFileLogger(Environment.GetFolderPath
                (Environment.SpecialFolder.LocalApplicationData) +
                LogPath, LogFileName, EventLevel.LogAlways, true, "");
        }
        #endregion
        #region Installation

        /// <summary>
        /// The config rewrite happens before the task is registered; an exception from
        /// LoadConfigFile is not caught, so SetScheduler and base.Commit are then skipped.
        /// </summary>
        public override void Commit(IDictionary stateSaver)
        {
            // Context is filled by the installation framework with the parameters passed to the
            // installer.
            CustomParameters parameters = new CustomParameters(Context);


            // Stored in a field because GetUrlScheme reads it while the config file is being
            // rewritten.
            secureConnection = parameters.SecureConnection;
            LoadConfigFile(parameters.ServerAddress);
            SetScheduler();

            base.Commit(stateSaver);
        }
        private void LoadConfigFile(string serverAddress)
        {
            string urlPath = "/HPHinchHostListener";
            XmlDocument doc = new XmlDocument();
            // The config file is expected next to the service executable in the directory given by
            // the targetdir parameter.
            var filePath = Context.Parameters["targetdir"] + "\\" + "HPDisplayService.exe.config";
            doc.Load(filePath);
            foreach (var node in doc.ChildNodes.OfType<XmlElement>())
            {
                if (node.Name == "configuration")
                {
                    foreach (var section in node.ChildNodes.OfType<XmlElement>())
                    {
                        if (section.Name == "applicationSettings")
                        {
                            // Only the first child of applicationSettings is searched; settings in
                            // any later child are left unchanged.
                            foreach (XmlElement settingChildNode in section.ChildNodes[0].ChildNodes)
                            {
                                string attrValue = settingChildNode.Attributes.GetNamedItem("name").Value;
                                if (attrValue == "serverAddressPath")
                                {
                                    // Replaces the text of the setting's first child, which is
                                    // expected to hold its value.
                                    settingChildNode.ChildNodes[0].InnerText = GetUrlScheme() + serverAddress + urlPath;
                                }
                            }

                        }
                    }
                }
            }
            // Saved back to the same path even when no setting matched.
            doc.Save(filePath);
        }
        private string GetUrlScheme()
        {
            if (secureConnection.ToUpper().Contains("TRUE"))
            {
                return "wss://";
            }
            return "ws://";
        }


        /// <summary>
        /// Any failure creating the task is logged and swallowed, so the installation still commits
        /// without the task.
        /// </summary>
        private void SetScheduler()
        {
            try
            {

                // Trailing separators are trimmed because CreateScheduler appends a backslash
                // before the executable name: "C:\App\" becomes "C:\App", then
                // "C:\App\HPDisplayService.exe".
                CreateScheduler(Context.Parameters["targetdir"].TrimEnd(
                    new char[] { '/', '\\', }));
            }
            catch (Exception ex)
            {
                logger?.LogException(ex);
            }
        }


        /// <summary>
        /// Registers one task with three triggers, using CreateOrUpdate so a reinstall replaces an
        /// existing task of the same name instead of failing.
        /// </summary>
        private static void CreateScheduler(string exePath)
        {
            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;
                td.RegistrationInfo.Description = "Display service auto initialization task";
                // Highest run level makes the task run with elevated rights.
                td.Principal.RunLevel = TaskRunLevel.Highest;
                // Together with the next line, lets the task start and keep running on battery
                // power.
                td.Settings.DisallowStartIfOnBatteries = false;
                td.Settings.StopIfGoingOnBatteries = false;

                // A null UserId makes the trigger fire when any user logs on.
                var logOnTrigger = new LogonTrigger { UserId = null, Enabled = true };
                td.Triggers.Add(logOnTrigger);

                // Fires three seconds after registration, so the service starts right after
                // install without waiting for a logon.
                var registrationTrigger = new RegistrationTrigger { Enabled = true, Delay = new TimeSpan(0, 0, 3) };
                td.Triggers.Add(registrationTrigger);

                // DaysOfWeek replaces the Monday given to the constructor, so with a one-week
                // interval it fires every day at the time of day of StartBoundary, first one
                // minute after install.
                var weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Monday, 1)
                {
                    StartBoundary = DateTime.Now.AddSeconds(60),
                    DaysOfWeek = DaysOfTheWeek.AllDays,
                };
                td.Triggers.Add(weeklyTrigger);


                td.Actions.Add(new ExecAction(exePath + @"\HPDisplayService.exe", null, null));

                // This task will run on user logon as a standard user
                ts.RootFolder.RegisterTaskDefinition(HostServiceTaskName, td,
                     TaskCreation.CreateOrUpdate, "S-1-5-32-545", null, TaskLogonType.Group, null);

            }
        }

        /// <summary>
        /// Builds a second task with a single weekly trigger starting three minutes from now on
        /// every day; it sets no battery options, so the library defaults apply.
        /// </summary>
        private static void CreateInitialTask(string exePath)
        {
            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.Settings.Priority = System.Diagnostics.ProcessPriorityClass.High;

                td.RegistrationInfo.Description = "Display service auto initialization task";

                // Run this task with elevated rights
                td.Principal.RunLevel = TaskRunLevel.Highest;



                //create task to run after 3 minutes


                var weeklyTrigger = new WeeklyTrigger(DaysOfTheWeek.Monday, 1)
                {
                    StartBoundary = DateTime.Now.AddMinutes(3),
                    DaysOfWeek = DaysOfTheWeek.AllDays,
                };
                td.Triggers.Add(weeklyTrigger);


                td.Actions.Add(new ExecAction(exePath + @"\HPDisplayService.exe", null, null));

                // S-1-5-32-545 is the well-known SID of the built-in Users group, the same
                // principal as the main task.
                ts.RootFolder.RegisterTaskDefinition(HostInitialServiceTaskName, td,
                     TaskCreation.CreateOrUpdate, "S-1-5-32-545", null, TaskLogonType.Group, null);

            }
        }

        /// <summary>
        /// Opens regPath under HKEY_LOCAL_MACHINE for writing, creating it if missing, and stores
        /// the value under the upper-cased name, so "LogLevel" becomes "LOGLEVEL". A null regPath
        /// becomes an empty path. Any exception, such as denied write access, gives false instead
        /// of propagating.
        /// </summary>
        private bool WriteLocalRegistryKey(string keyName, object value, string regPath)
        {
            try
            {
                RegistryKey registryKey;
                RegistryKey rootKey = Registry.LocalMachine;
                registryKey = rootKey.OpenSubKey(regPath ?? "", true);
                if (registryKey == null)
                {
                    registryKey = rootKey.CreateSubKey(regPath ?? "", true);
                }

                registryKey.SetValue(keyName.ToUpper(), value);
                rootKey.Close();
                registryKey.Close();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Processes are killed before deleting files because Windows does not allow deleting an
        /// executable that is still running.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            try
            {
                KillRunningProcess();

                // Tasks are removed before the files, because the task scheduler library is one of
                // the files deleted below.
                DeleteSchedulerWithName(HostServiceTaskName);
                DeleteSchedulerWithName(HostInitialServiceTaskName);

                // The install directory is taken to be the folder holding this installer assembly.
                string installDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (null != installDir && Directory.Exists(installDir))
                {
                    foreach (string file in Directory.GetFiles(installDir))
                    {
                        // Files whose full path contains this assembly's simple name are skipped,
                        // which keeps the installer's own file in place.
                        if (!file.Contains(Assembly.GetAssembly(typeof(Installer)).GetName().Name))
                        {
                            // Failures are logged per file, so one locked file does not stop the
                            // remaining deletions.
                            SafeDeleteFile(file);
                        }
                    }

                    foreach (string directory in Directory.GetDirectories(installDir))
                    {
                        // Every subdirectory is deleted recursively, with no name filter.
                        SafeDeleteDirectory(directory);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogException(ex);
            }
        }

        private static void SafeDeleteFile(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                logger?.LogException(ex);
            }
        }

        private static void SafeDeleteDirectory(string directory)
        {
            try
            {
                Directory.Delete(directory, true);
            }
            catch (Exception ex)
            {
                logger?.LogException(ex);
            }
        }
        /// <summary>
        /// An exception from any one process, such as denied access, is logged and ends the loop,
        /// so later processes in the array are not killed.
        /// </summary>
        private void KillRunningProcess()
        {
            try
            {
                logger?.WriteLog(EventLevel.Verbose, "Configuration::KillRunningProcess - Start");
                var processes = Process.GetProcessesByName(HostServiceProcessName);
                // Every running instance is killed.
                if (processes.Length > 0)
                {
                    logger?.WriteLog(EventLevel.Verbose, $"Configuration::KillRunningProcess - Number of process {processes.Length}");
                    foreach (var process in processes)
                    {
                        // Close frees the handle this Process object holds once the kill has been
                        // requested.
                        process?.Kill();
                        process?.Close();
                    }
                }
                logger?.WriteLog(EventLevel.Verbose, "Configuration::KillRunningProcess - End");
            }
            catch (Exception ex)
            {
                logger?.LogException(ex);
            }
        }

        /// <summary>
        /// Deletes each root-folder task whose name matches the given text as a regular expression,
        /// stopping running ones first. Returns true only if at least one task was deleted and no
        /// exception occurred.
        /// </summary>
        public bool DeleteSchedulerWithName(string schedulerUniqueName)
        {
            var deleteSchedule = false;
            try
            {
                logger?.WriteLog(EventLevel.Verbose, "Configuration::DeleteSchedulerWithName - Start");
                using (TaskService taskService = new TaskService())
                {
                    // The name is inserted unescaped, so any regex metacharacters in it act as
                    // pattern syntax.
                    Regex taskNameRegex = new Regex(@"(" + schedulerUniqueName + ")");
                    foreach (var task in taskService.RootFolder.GetTasks(taskNameRegex))
                    {
                        if (task.State == TaskState.Running)
                        {
                            task.Stop();
                        }

                        // The true argument makes DeleteTask throw if the task no longer exists,
                        // which the catch turns into a false result.
                        taskService.RootFolder.DeleteTask(task.Name, true);
                        deleteSchedule = true;
                    }
                }
                logger?.WriteLog(EventLevel.Verbose, "Configuration::DeleteSchedulerWithName - End");
            }
            catch (Exception ex)
            {
                logger?.LogException(ex);
                // A failure after some tasks were already deleted still reports false.
                deleteSchedule = false;
            }
            return deleteSchedule;
        }
        #endregion
        #region Component Designer generated code
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components is set by InitializeComponent, which the constructor calls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
