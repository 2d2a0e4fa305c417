using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;

namespace AvdClientIp
{
    internal class AvdClientIp
    {
        private static readonly ConcurrentDictionary<Guid, IdentityFromString> _identities = new ConcurrentDictionary<Guid, IdentityFromString>();
        private static readonly ConcurrentDictionary<Guid, ConnectionActivity> _connectionActivities = new ConcurrentDictionary<Guid, ConnectionActivity>();
        
        private static readonly string TaskName = "SYDELIX-AVD-ClientIP";

        public static string sampleIdentityEntry =
            "Storing current state: ≤{\"f21869e3-2dfe-4ec2-bb9f-ca13498b0000\":\"admin.user@tenant.example\",\"2\":\"2f2bcede-e96b-44a9-abe8-c959aa020000\",\"admin.user@tenant.example\":\"2f2bcede-e96b-44a9-abe8-c959aa020000\",\"S-1-5-21-3891203994-3834254522-2415572436-7601\":\"2f2bcede-e96b-44a9-abe8-c959aa020000\",\"c411d40a-a329-44d5-bfbe-185cbfea0000\":\"admin.user@tenant.example\",\"2f2bcede-e96b-44a9-abe8-c959aa020000\":\"admin.user@tenant.example\",\"S-1-5-21-3891203994-3834254522-2415572436-7601UserIdentity\":\"{\\\"UserPrincipalNameFromToken\\\":\\\"admin.user@tenant.example\\\",\\\"UserPuidFromToken\\\":\\\"00000000-0000-0000-0000-000000000000\\\",\\\"UserAadTenantIdFromToken\\\":\\\"00000000-0000-0000-0000-000000000000\\\"}\",\"5\":\"c411d40a-a329-44d5-bfbe-185cbfea0000\"}≥";

        public static string sampleNetworkEntry =
            "RDInfra Diagnostics|1.0.7755.1100_release|OK|2|{\"Attributes\":{\"Type\":\"Checkpoint\",\"Timestamp\":\"2023-10-19T12:52:12.1878410Z\",\"ActivityType\":\"ConnectionActivity\",\"CheckpointName\":\"ShortpathPublicRemoteCandidatesReceived\",\"json\":\"{ \\\"interfaces\\\": { \\\"[2001:db8::1]:54062\\\": { \\\"estimate\\\": \\\"UDP FAIL. Very likely FAIL.\\\", \\\"estimateCode\\\": \\\"FXXX\\\"}, \\\"192.168.2.167:54063\\\": { \\\"stun\\\": [ \\\"203.0.113.10:54063\\\"], \\\"coneShapedNat\\\": true, \\\"turn\\\": [ \\\"20.202.8.227:52179\\\"], \\\"estimate\\\": \\\"UDP OK. NAT indeterminate. Cannot predict success.\\\", \\\"estimateCode\\\": \\\"SUXT\\\"}}, \\\"hasStun\\\": true, \\\"hasTurn\\\": true, \\\"hasManual\\\": false, \\\"estimateSuccess\\\": false}\",\"Component\":\"RDStack\",\"RoleInstance\":\"≤≥\",\"ActivityId\":\"2f2bcede-e96b-44a9-abe8-c959aa020000\",\"LamportTimestamp\":\"4879453221\",\"RoleCluster\":\"Unknown\",\"RoleRing\":\"\",\"RoleSlot\":\"Default\",\"RoleVersion\":\"1.0.7755.1100_release\",\"RoleBRSVersion\":null,\"IsInActivityContext\":\"True\",\"ActivityHint\":\"ms-wvd-hp:38a0e9b1-d315-41a9-b119-d0af719e302c\"}}|";
        
        private static void Main(string[] args)
        {
            LogWriter.FileName = "AvdClientIp.log";
            LogWriter.FilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\RalreZa";
            ConfigHandler.RegKeyPolicyBase = @"SOFTWARE\RalreZa\AvdClientIp";
            LogWriter.Info("Application started - Version " + Assembly.GetExecutingAssembly().GetName().Version);
            
            ConfigHandler.GetConfiguration(typeof(Config), false);
            if (args.Length >0)
            {
                if (String.Equals(args[0], "/install"))
                {
                    Install();
                }else if (String.Equals(args[0], "/uninstall"))
                {
                    Uninstall();
                }
            }
            bool eventListenerStarted = false;
            do
            {
                try
                {
                    var myLog = new EventLog();
                    myLog.Log = "RemoteDesktopServices";
                    myLog.EntryWritten += EventListener;
                    myLog.EnableRaisingEvents = true;
                    eventListenerStarted = true;
                }
                catch (Exception exception)
                {
                    LogWriter.Error("Cannot start event-listener: " + exception.Message);
                    Thread.Sleep(1000);
                }
            } while (!eventListenerStarted);
            
            LogWriter.Info("AvdClientIp is running. Press a key to exit.");
            
            Console.ReadKey();
        }

        public static void Uninstall(bool exitAfterComplete = true)
        {
            using (TaskService ts = new TaskService())
            {
                LogWriter.Info("Uninstalling scheduled task.");
                try
                {
                    ts.FindTask(TaskName).Stop();
                    ts.RootFolder.DeleteTask(TaskName);
                    if (exitAfterComplete) System.Environment.Exit(0);
                }
                catch (Exception e)
                {
                    LogWriter.Error("Couldn't delete the schedule task " + TaskName + ": " + e.Message);
                    if (exitAfterComplete) System.Environment.Exit(-1);
                }
            }
        }

        public static void Install(string? executable = null)
        {
            using (TaskService ts = new TaskService())
            {
              try
              {
                  string applicationExecutable = executable ?? Process.GetCurrentProcess().MainModule?.FileName;
                  string appFolder = Path.GetDirectoryName(applicationExecutable);
                  LogWriter.Info("Create scheduled task for " + appFolder + "\\" +applicationExecutable);
                  
                  // Create a new task definition and assign properties
                  TaskDefinition td = ts.NewTask();
                  td.RegistrationInfo.Description = "Starts AvdClientIp automatically with the computer";
                  td.Settings.DisallowStartIfOnBatteries = false;
                  td.Settings.ExecutionTimeLimit = TimeSpan.Zero;
                  td.Settings.RestartCount = 999;
                  td.Settings.RestartInterval = new TimeSpan(0,0,1,0);
                  td.Triggers.Add(new BootTrigger());
          
                  // Create an action that will launch the application whenever the trigger fires
                  td.Actions.Add(new ExecAction(applicationExecutable, "", appFolder));
          
                  // Register the task in the root folder
                  ts.RootFolder.RegisterTaskDefinition(TaskName, td, TaskCreation.CreateOrUpdate, "SYSTEM", null, TaskLogonType.ServiceAccount);
          
                LogWriter.Info("Starting/restarting scheduled task.");
                  ts.FindTask(TaskName).Stop();
                  ts.FindTask(TaskName).Run();
                LogWriter.Info("Done.");
                if (executable is null) System.Environment.Exit(0);
              }
              catch (Exception e)
              {
                  LogWriter.Error("Couldn't create the schedule task " + TaskName + ": " + e.Message);
                  if (executable is null) System.Environment.Exit(-1);
              }
              
            }
        }

        private static void AddNetworkString(string inputString)
        {
            try
            {
                int jsonStart = inputString.IndexOf('{');
                int endPos = inputString.Length - 1;
                string dataString = inputString.Substring(jsonStart, endPos - jsonStart);
                var connection = JsonConvert.DeserializeObject<ConnectionActivity>(dataString);

                if (connection != null && String.Equals(connection.Attributes.ActivityType, "ConnectionActivity",
                        StringComparison.CurrentCultureIgnoreCase) && String.Equals(
                        connection.Attributes.CheckpointName, "ShortpathPublicRemoteCandidatesReceived",
                        StringComparison.CurrentCultureIgnoreCase))
                {
                    IDictionary<string, object> dictionary = JsonConvert.DeserializeObject<ExpandoObject>(connection.Attributes.json);
                    if (dictionary.TryGetValue("interfaces", out object dictionaryResult))
                    {
                        var interfaceDictionary = (IDictionary<string, object>) dictionaryResult;
                        foreach (var elementFound in interfaceDictionary)
                        {
                            if (elementFound.Key.Split('.').Length == 4)
                            {
                                connection.Attributes.Ip = elementFound.Key.Split(':')[0];
                                if (Config.Logging)
                                    LogWriter.Info(
                                        $"Logon from IP {connection.Attributes.Ip} - activity id: {connection.Attributes.ActivityId}");
                                if (Config.Debug) LogWriter.Debug("Adding networking data: " + JsonConvert.SerializeObject(connection));
                                if (!_connectionActivities.TryAdd(connection.Attributes.ActivityId, connection))
                                {
                                    LogWriter.Warning($"Couldn't add connection information to dictionary for activity id {connection.Attributes.ActivityId}");
                                }
                            }
                        }
                    }
                    FindDataAndStore(connection.Attributes.ActivityId);
                }
            }
            catch (Exception)
            {
            }
        }
        private static void AddIdentityString(string inputString)
        {
            try
            {
                if (inputString.StartsWith("Storing"))
                {
                    int jsonStart = inputString.IndexOf('{');
                    int endPos = inputString.Length - 1;
                    string dataString = inputString.Substring(jsonStart, endPos - jsonStart);
                    IDictionary<string, object> dictionary = JsonConvert.DeserializeObject<ExpandoObject>(dataString);
                    
                    if (Config.Debug)  LogWriter.Debug("Getting dataString for identities: " + dataString);

                    // find users
                    var userIdentities = new Dictionary<string,Guid>();
                    var sidIdentities = new Dictionary<Guid,string>();
                    foreach (KeyValuePair<string, object> r in dictionary)
                    {
                        // users
                        string identityKey = r.Key.ToLower();
                        object identityValue = r.Value;
                        if (identityKey.IndexOf("@", StringComparison.CurrentCultureIgnoreCase) > 0)
                        {
                            userIdentities.Add(identityKey, Guid.Parse(identityValue.ToString()));
                        }
                    }

                    foreach (KeyValuePair<string, object> r in dictionary)
                    {
                        // sids
                        string identityKey = r.Key;
                        object identityValue = r.Value;
                        if (identityKey.StartsWith("S-1-") && identityKey.IndexOf("UserIdentity")==-1)
                        {
                            sidIdentities.Add(Guid.Parse(identityValue.ToString()),identityKey);
                        }
                    }

                    foreach (KeyValuePair<string, Guid> r in userIdentities)
                    {
                        var identity = new IdentityFromString()
                        {
                            ActivityId = r.Value,
                            Upn = r.Key,
                        };
                        try
                        {
                            identity.Sid = sidIdentities[r.Value];
                        }
                        catch
                        {
                        }

                        if (!identity.ActivityId.Equals(Guid.Empty) && !string.IsNullOrEmpty(identity.Upn) &&
                            !string.IsNullOrEmpty(identity.Sid))
                        {
                            if (_identities.ContainsKey(identity.ActivityId) &&
                                !string.IsNullOrEmpty(identity.Sid) &&
                                _identities.TryGetValue(identity.ActivityId, out var oldIdentity))
                            {
                                if (Config.Debug) LogWriter.Debug("Updating identity: " + JsonConvert.SerializeObject(identity));
                                if (!_identities.TryUpdate(identity.ActivityId, identity, oldIdentity))
                                {
                                }
                            }
                            else
                            {
                                if (Config.Debug) LogWriter.Debug("Adding identity: " + JsonConvert.SerializeObject(identity));
                                if (!_identities.TryAdd(identity.ActivityId, identity))
                                {
                                }
                            }
                        
                        FindDataAndStore(identity.ActivityId);
                        }
                        else
                        {
                            if (Config.Debug) LogWriter.Debug("Skipping identity: " + JsonConvert.SerializeObject(identity));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        private static void FindDataAndStore(Guid activityId)
        {
            if (_connectionActivities.TryGetValue(activityId, out ConnectionActivity connection))
            {
                if (_identities.TryGetValue(activityId, out IdentityFromString identity))
                {
                    string ip = connection.Attributes.Ip;
                    if (!string.IsNullOrEmpty(ip))
                    {
                        string upn = Config.HideUserNamesInLogfile ? "*********" : identity.Upn;
                        if (string.IsNullOrEmpty(identity.Sid))
                        {
                            if (Config.Logging)
                                LogWriter.Warning(
                                    "Found ip-v4 address for user " + upn + ": " + ip + " - cannot store the ip into the users registry while the SID is empty");
                        }
                        else
                        {
                            if (Config.Logging)
                                LogWriter.Info(
                                    "Found ip-v4 address for user and storing to users registry " + upn + ": " + ip);
                            string sid = identity.Sid;
                            DateTime timestamp = connection.Attributes.Timestamp;
                            StoreDataToUserRegistryAsync(activityId, sid, ip, timestamp, upn);
                        }
                    }
                }
            }

            try
            {
                var toRemoveConnections =
                    _connectionActivities.Where(n => n.Value.Attributes.Timestamp < DateTime.UtcNow.AddHours(-4))
                        .ToList();
                foreach (var toRemoveConnection in toRemoveConnections)
                {
                    _connectionActivities.TryRemove(toRemoveConnection.Key, out _);
                }

                var toRemoveIdentities =
                    _identities.Where(n => n.Value.Timestamp < DateTime.UtcNow.AddHours(-4))
                        .ToList();
                foreach (var toRemoveIdentity in toRemoveIdentities)
                {
                    _identities.TryRemove(toRemoveIdentity.Key, out _);
                }
            }
            catch
            {
            }
        }

        private static async Task StoreDataToUserRegistryAsync(Guid activityId,string sid, string ip, DateTime timestamp, string upn)
        {
            try
            {
                DateTime start = DateTime.UtcNow;
                bool done = false;
                do
                {
                    RegistryKey? regBase = Registry.Users.OpenSubKey(sid + "\\Volatile Environment", true);
                    if (regBase is not null)
                    {
                        regBase.SetValue("ClientIpValue", ip);
                        regBase.SetValue("ClientIpUTC", timestamp.ToString("o"));
                        _connectionActivities.TryRemove(activityId, out _);
                        _identities.TryRemove(activityId, out _);
                        
                        LogWriter.Info(
                            "Found ip-v4 address for user and storing to users registry " + upn + ": " + ip + " - Done");
                        done = true;
                    }
                    else
                    {
                        await Task.Delay(50);
                    }
                }while (!done && start > DateTime.UtcNow.AddMinutes(-5)  );
            }
            catch (Exception e)
            {
                if (Config.Logging) LogWriter.Error("Cannot write value to user registry (HKU:\\"+sid+"\\Volatile Environment) - Message: " + e.Message);
            }
        }

        public static void EventListener( object source, EntryWrittenEventArgs e )
        {
            ConfigHandler.GetConfiguration(typeof(Config), false);

            if (e.Entry.TimeWritten.ToUniversalTime() > DateTime.UtcNow.AddMinutes(-3))
                if (String.Equals(e.Entry.Source, "Microsoft.RDInfra.Diagnostics.DataSink.RestPipelineSink"))
                {
                    try
                    {
                        AddNetworkString(e.Entry.ReplacementStrings[0]);
                    }
                    catch 
                    {
                    }
                }
                else if (String.Equals(e.Entry.Source, "Microsoft.RDInfra.RDAgent.ConnectionTrackingService.DefaultConnectionTrackingService"))
                {
                    try
                    {
                        AddIdentityString(e.Entry.ReplacementStrings[0]);

                    }
                    catch 
                    {
                    }
                }
        }

        public static class Config
        {
            public static bool HideUserNamesInLogfile { get; set; } = false;
            public static bool Logging { get; set; } = true;
            public static bool Debug { get; set; } = false;
        }

        public class IdentityFromString
        {
            public DateTime Timestamp { get; set; } = DateTime.UtcNow;
            public Guid ActivityId { get; set; }
            public string? Upn { get; set; }
            
            public string? Sid { get; set; }
        }

        public class Attributes
        {
            public string? Type { get; set; }
            public DateTime Timestamp { get; set; }
            public string? ActivityType { get; set; }
            public string? CheckpointName { get; set; }
            public string? json { get; set; }
            public string? Component { get; set; }
            public string? RoleInstance { get; set; }
            public Guid ActivityId { get; set; }
            public string? LamportTimestamp { get; set; }
            public string? RoleCluster { get; set; }
            public string? RoleRing { get; set; }
            public string? RoleSlot { get; set; }
            public string? RoleVersion { get; set; }
            public object? RoleBRSVersion { get; set; } = null;
            public string? IsInActivityContext { get; set; }
            public string? ActivityHint { get; set; }
            public string Ip { get; set; } = "";
        }

        public class ConnectionActivity
        {
            public Attributes? Attributes { get; set; }
        }
        
    }

    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
            this.Dispose();
        }

        protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterUninstall(savedState);
            this.Dispose();
        }

        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            this.Dispose();
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            AvdClientIp.Uninstall(false);
            this.Dispose();
        }

        protected override void OnCommitting(System.Collections.IDictionary savedState)
        {
            base.OnCommitting(savedState);
            AvdClientIp.Install(this.Context.Parameters["assemblypath"]);
            this.Dispose();
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            AvdClientIp.Uninstall(false);
            this.Dispose();

        }
    }
}
