// Stand-in for the Azure Virtual Desktop agent and the user's logon on a session host.
// RdAgent <upn> <sid> <address>: writes the agent's identity entry and network entry for a new
// activity id to the event log "RemoteDesktopServices", then creates the user's Volatile Environment
// key as Windows does at logon, and prints the activity id.
using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace RdAgent
{
    internal class RdAgent
    {
        private const string LogName = "RemoteDesktopServices";
        private const string IdentitySource = "Microsoft.RDInfra.RDAgent.ConnectionTrackingService.DefaultConnectionTrackingService";
        private const string NetworkSource = "Microsoft.RDInfra.Diagnostics.DataSink.RestPipelineSink";

        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: RdAgent <upn> <sid> <address>");
                return 1;
            }
            string upn = args[0], sid = args[1], address = args[2];
            Guid activityId = Guid.NewGuid();
            Guid connectionId = Guid.NewGuid();
            string timestamp = DateTime.UtcNow.ToString("o");
            string endpoint = (address.Contains(":") ? "[" + address + "]" : address) + ":" + new Random().Next(49152, 65535);

            string identity = "Storing current state: ≤{"
                + $"\"{Guid.NewGuid()}\":\"{upn}\",\"2\":\"{activityId}\",\"{upn}\":\"{activityId}\",\"{sid}\":\"{activityId}\","
                + $"\"{connectionId}\":\"{upn}\",\"{activityId}\":\"{upn}\","
                + $"\"{sid}UserIdentity\":\"{{\\\"UserPrincipalNameFromToken\\\":\\\"{upn}\\\"}}\",\"5\":\"{connectionId}\""
                + "}≥";
            string network = "RDInfra Diagnostics|1.0.7755.1100_release|OK|2|{\"Attributes\":{\"Type\":\"Checkpoint\","
                + $"\"Timestamp\":\"{timestamp}\",\"ActivityType\":\"ConnectionActivity\","
                + "\"CheckpointName\":\"ShortpathPublicRemoteCandidatesReceived\","
                + $"\"json\":\"{{ \\\"interfaces\\\": {{ \\\"{endpoint}\\\": {{ \\\"estimateCode\\\": \\\"SUXT\\\"}}}}, \\\"hasStun\\\": false}}\","
                + $"\"Component\":\"RDStack\",\"ActivityId\":\"{activityId}\"}}}}|";

            Write(IdentitySource, identity);
            Write(NetworkSource, network);
            Registry.Users.CreateSubKey(sid + "\\Volatile Environment").Close();
            Console.WriteLine(activityId);
            return 0;
        }

        private static void Write(string source, string text)
        {
            if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, LogName);
            EventLog.WriteEvent(source, new EventInstance(0, 0), text);
        }
    }
}
