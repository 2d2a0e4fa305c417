using System;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace AvdClientIp.Tests
{
    public class SharedToolsTests
    {
        public static class TestPolicy
        {
            public static bool Enabled { get; set; }
            public static int Count { get; set; } = 7;
            public static string Name { get; set; } = "default";
        }

        public SharedToolsTests()
        {
            Assert.NotNull(MonoProcess.RegistryPath);
            LogWriter.FilePath = MonoProcess.TempFolder();
            LogWriter.FileName = "test.log";
        }

        private static string LogFile => LogWriter.FilePath + "\\" + LogWriter.FileName;

        [Fact]
        public void ConfigHandlerReadsPolicyValuesFromTheRegistry()
        {
            string policy = @"SOFTWARE\RalreZa\Tests\" + Guid.NewGuid().ToString("N");

            ConfigHandler.RegKeyPolicyBase = policy;
            ConfigHandler.GetConfiguration(typeof(TestPolicy), true);
            Assert.Equal((false, 7, "default"), (TestPolicy.Enabled, TestPolicy.Count, TestPolicy.Name));
            Assert.Contains("Cannot read configuration from registry, using default values.", File.ReadAllText(LogFile));

            using (var key = Registry.LocalMachine.CreateSubKey(policy))
            {
                key.SetValue("Enabled", 1, RegistryValueKind.DWord);
                key.SetValue("Count", 42, RegistryValueKind.DWord);
                key.SetValue("Name", "from policy", RegistryValueKind.String);
            }
            ConfigHandler.GetConfiguration(typeof(TestPolicy));
            Assert.Equal((true, 42, "from policy"), (TestPolicy.Enabled, TestPolicy.Count, TestPolicy.Name));

            using (var key = Registry.LocalMachine.CreateSubKey(policy))
                key.SetValue("Enabled", "no", RegistryValueKind.String);
            ConfigHandler.GetConfiguration(typeof(TestPolicy), true);
            Assert.True(TestPolicy.Enabled);
            Assert.Contains("Cannot read configuration from registry, using default values: ", File.ReadAllText(LogFile));
        }

        [Fact]
        public void LogWriterWritesLinesAndMovesAFullFileToOld()
        {
            int maxFileSize = LogWriter.MaxFileSize;
            LogWriter.MaxFileSize = 100;
            try
            {
                LogWriter.Info("first message");
                Assert.Matches(new Regex(@"^\d{4}\.\d\d\.\d\d-\d\d:\d\d:\d\d:\d{3} +Information +first message\r?\n$"), File.ReadAllText(LogFile));

                LogWriter.Warning("second message");
                LogWriter.Error("third message");

                Assert.Contains("second message", File.ReadAllText(LogFile + ".old"));
                Assert.DoesNotContain("second message", File.ReadAllText(LogFile));
                Assert.Matches(new Regex(@"^\S+ +Error +third message\r?\n$"), File.ReadAllText(LogFile));
            }
            finally
            {
                LogWriter.MaxFileSize = maxFileSize;
            }
        }
    }
}
