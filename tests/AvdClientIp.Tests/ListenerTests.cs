using System;
using System.Globalization;
using Microsoft.Win32;
using Xunit;

namespace AvdClientIp.Tests
{
    public class ListenerTests
    {
        private const string Policy = @"SOFTWARE\RalreZa\AvdClientIp";

        public ListenerTests() => Assert.NotNull(MonoProcess.RegistryPath);

        private static string NewSid() => "S-1-5-21-1000-2000-3000-" + new Random().Next(1000, 99999);

        private static string ReadVolatile(string sid, string name)
        {
            using (var key = Registry.Users.OpenSubKey(sid + "\\Volatile Environment"))
                return key?.GetValue(name) as string;
        }

        // The listener, the agent's two entries for one logon and the user's Volatile Environment key:
        // the listener's output once it has logged doneLine (or after the bounded wait of PressKey) and ended.
        private static (string Output, DateTime Before, DateTime After) Logon(string upn, string sid, string address, string doneLine = null)
        {
            string eventLog = MonoProcess.TempFolder();
            var listener = MonoProcess.StartListener(eventLog);
            DateTime before = DateTime.UtcNow;
            var agent = MonoProcess.Run("RdAgent.exe", $"{upn} {sid} {address}", eventLog);
            DateTime after = DateTime.UtcNow;
            bool done = doneLine == null || listener.WaitFor(doneLine, 30);
            listener.PressKey();
            Assert.True(agent.ExitCode == 0 && Guid.TryParse(agent.Output.Trim(), out _), agent.Output);
            Assert.True(done, listener.Output);
            return (listener.Output, before, after);
        }

        [Fact]
        public void Ipv4LogonIsStoredInTheUsersVolatileEnvironment()
        {
            string sid = NewSid();
            var (output, before, after) = Logon("jane.doe@contoso.test", sid, "203.0.113.7", "jane.doe@contoso.test: 203.0.113.7 - Done");

            Assert.Contains("Logon from IP 203.0.113.7", output);
            Assert.Equal("203.0.113.7", ReadVolatile(sid, "ClientIpValue"));
            string utc = ReadVolatile(sid, "ClientIpUTC");
            DateTime time = DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            Assert.Equal(utc, time.ToString("o"));
            Assert.Equal(DateTimeKind.Utc, time.Kind);
            Assert.InRange(time, before, after);
        }

        [Fact]
        public void HideUserNamesInLogfileKeepsTheUpnOutOfTheLog()
        {
            using (var policy = Registry.LocalMachine.CreateSubKey(Policy))
                policy.SetValue("HideUserNamesInLogfile", 1, RegistryValueKind.DWord);
            try
            {
                string sid = NewSid();
                var (output, _, _) = Logon("hidden.user@contoso.test", sid, "198.51.100.20", "*********: 198.51.100.20 - Done");

                Assert.DoesNotContain("hidden.user", output);
                Assert.Equal("198.51.100.20", ReadVolatile(sid, "ClientIpValue"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(Policy);
            }
        }

        [Fact]
        public void AnAddressThatIsNotIpv4IsNotStored()
        {
            string sid = NewSid();
            var (output, _, _) = Logon("v6.user@contoso.test", sid, "2001:db8::15");

            Assert.DoesNotContain("Logon from IP", output);
            Assert.Null(ReadVolatile(sid, "ClientIpValue"));
        }
    }
}
