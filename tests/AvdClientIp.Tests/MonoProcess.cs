using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AvdClientIp.Tests
{
    // Runs the program and the agent's stand-in with mono, as their users do, on Mono's file-backed
    // registry and event log: one registry folder for the test run, which this process reads too,
    // once a test class has read RegistryPath before its first registry access.
    internal class MonoProcess
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string RegistryPath = TempFolder();

        static MonoProcess() => Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);

        public static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "AvdClientIp.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();

        public MonoProcess(string fileName, string arguments, string eventLogFolder, string taskFolder = null)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLogFolder;
            if (taskFolder != null) startInfo.EnvironmentVariables["TASKSCHEDULER_DIR"] = taskFolder;
            _process = new Process { StartInfo = startInfo };
            _process.OutputDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (sender, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        // AvdClientIp.exe, or the agent's stand-in, run to its end.
        public static (int ExitCode, string Output) Run(string exe, string arguments, string eventLogFolder, string taskFolder = null)
        {
            var run = new MonoProcess("mono", $"\"{Path.Combine(Bin, exe)}\" {arguments}", eventLogFolder, taskFolder);
            Assert.True(run._process.WaitForExit(60_000), exe + " did not end: " + run.Output);
            run._process.WaitForExit();
            return (run._process.ExitCode, run.Output);
        }

        // The listener waits on Console.ReadKey, which Mono answers at once unless it runs in a terminal:
        // script gives it one, and this process holds the terminal's input.
        public static MonoProcess StartListener(string eventLogFolder)
        {
            var listener = new MonoProcess("script", $"-qfec \"mono '{Path.Combine(Bin, "AvdClientIp.exe")}'\" /dev/null", eventLogFolder);
            Assert.True(listener.WaitFor("AvdClientIp is running. Press a key to exit.", 30), listener.Output);
            return listener;
        }

        public bool WaitFor(string text, int seconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!Output.Contains(text))
            {
                if (stopwatch.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        // Ends the listener with a key, once Mono has written its registry changes to disk (about 3 s after they
        // are made; at exit the finalizer's exception may come first).
        public void PressKey()
        {
            Thread.Sleep(4000);
            _process.StandardInput.Write("x");
            _process.StandardInput.Flush();
            if (!_process.WaitForExit(15_000)) _process.Kill();
            _process.WaitForExit();
        }
    }
}
