using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using Xunit;

namespace AvdClientIp.Tests
{
    public class InstallTests
    {
        private const string TaskName = "SYDELIX-AVD-ClientIP";

        [Fact]
        public void InstallRegistersAndStartsTheTaskAndUninstallDeletesIt()
        {
            string tasks = MonoProcess.TempFolder();
            string eventLog = MonoProcess.TempFolder();

            var install = MonoProcess.Run("AvdClientIp.exe", "/install", eventLog, tasks);
            Assert.True(install.ExitCode == 0, install.Output);
            string[] task = File.ReadAllLines(Path.Combine(tasks, TaskName));
            Assert.Contains("Trigger=BootTrigger", task);
            Assert.Contains("UserId=SYSTEM", task);
            Assert.Contains("LogonType=ServiceAccount", task);
            Assert.Contains("State=Running", task);

            var uninstall = MonoProcess.Run("AvdClientIp.exe", "/uninstall", eventLog, tasks);
            Assert.True(uninstall.ExitCode == 0, uninstall.Output);
            Assert.False(File.Exists(Path.Combine(tasks, TaskName)));

            var again = MonoProcess.Run("AvdClientIp.exe", "/uninstall", eventLog, tasks);
            Assert.Equal(255, again.ExitCode);
            Assert.Contains("Couldn't delete the schedule task " + TaskName, again.Output);
        }

        // Debian's Mono has no installer host that raises the hooks: the test raises them in InstallUtil's order.
        [Fact]
        public void InstallerClassRegistersTheTaskOnCommitAndDeletesItBeforeUninstall()
        {
            string tasks = MonoProcess.TempFolder();
            Environment.SetEnvironmentVariable("TASKSCHEDULER_DIR", tasks);
            LogWriter.FilePath = MonoProcess.TempFolder();
            string assemblyPath = Path.Combine(MonoProcess.Bin, "AvdClientIp.exe");
            var installer = new InstallerClass { Context = new InstallContext() };
            installer.Context.Parameters["assemblypath"] = assemblyPath;
            var state = new Hashtable();

            Raise(installer, "OnBeforeInstall", state);
            installer.Install(state);
            Raise(installer, "OnAfterInstall", state);
            Raise(installer, "OnCommitting", state);
            string[] task = File.ReadAllLines(Path.Combine(tasks, TaskName));
            Assert.Contains($"Action={assemblyPath}||{MonoProcess.Bin.TrimEnd('/')}", task);

            Raise(installer, "OnBeforeUninstall", state);
            Assert.False(File.Exists(Path.Combine(tasks, TaskName)));
        }

        private static void Raise(Installer installer, string hook, IDictionary state) =>
            typeof(InstallerClass).GetMethod(hook, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
    }
}
