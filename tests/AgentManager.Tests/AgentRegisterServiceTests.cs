using AgentManager.BLL;
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using AgentManager.BLL.Tools;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AgentManager.Tests
{
    public class AgentRegisterServiceTests
    {
        /// <summary>
        /// These service/standard folders, one input and two outputs, are passed to CheckFolders
        /// and SaveInOutFolders; a client folder equal to one of them, such as Out01 below, is
        /// refused.
        /// </summary>
        private static readonly NameValueCollection StandardFolders = new NameValueCollection
        {
            { "StandardFolderInput01", @"C:\Standard\In01" },
            { "StandardFolderOutput01", @"C:\Standard\Out01" },
            { "StandardFolderOutput02", @"C:\Standard\Out02" }
        };

        [Fact]
        public void AgentList_FindsRootAndSiblingsWithIndexAndVersion()
        {
            using (var agents = new AgentFolders("DATUM Agent01", "DATUM Agent2"))
            {
                // The list is sorted by Index because the order in which agents are returned is
                // not what is being checked.
                var list = agents.Service.RefreshListAgents(agents.Root).OrderBy(a => a.Index).ToList();

                Assert.Equal(new[] { "DATUM Agent", "DATUM Agent01", "DATUM Agent2" }, list.Select(a => a.Header));
                // Only the folder named exactly "DATUM Agent" is the root. "DATUM Agent2" still
                // gets index 2 next to "DATUM Agent01" with 1, so the suffix is read with or
                // without a leading zero.
                Assert.Equal(new[] { true, false, false }, list.Select(a => a.IsRoot));
                Assert.Equal(new[] { 0, 1, 2 }, list.Select(a => a.Index));
                // Every agent's version must equal this assembly's file version; the empty check
                // keeps a blank version on both sides from passing.
                string version = FileVersionInfo.GetVersionInfo(typeof(AgentConfig).Assembly.Location).FileVersion;
                Assert.False(string.IsNullOrEmpty(version));
                Assert.All(list, a => Assert.Equal(version, a.Version));
            }
        }

        [Fact]
        public void AddAgent_CopiesTheRootIntoNumberedAgentsWithoutItsRegistration()
        {
            using (var agents = new AgentFolders())
            {
                // The root gets a registration, a dated log and a plugin, so the copies show what
                // is carried over and what is left behind.
                NodeInfoRegistrationManager.SaveNodeGuidName(agents.Root, Guid.NewGuid().ToString(), "NODE-ROOT");
                File.WriteAllText(Path.Combine(agents.Root, "Dicom.Client.20211213.log"), "log");
                Directory.CreateDirectory(Path.Combine(agents.Root, "Plugins"));
                File.WriteAllText(Path.Combine(agents.Root, "Plugins", "plugin.dll"), "plugin");

                AgentInfo first = agents.Service.NewAgentDuplicator(agents.Root);
                AgentInfo second = agents.Service.NewAgentDuplicator(agents.Root);

                // Copies are numbered from 1 with two digits, in the order they are made.
                Assert.Equal(("DATUM Agent01", 1), (first.Header, first.Index));
                Assert.Equal(("DATUM Agent02", 2), (second.Header, second.Index));
                Assert.True(File.Exists(Path.Combine(second.PathInstallation, "Plugins", "plugin.dll")));
                Assert.False(File.Exists(Path.Combine(second.PathInstallation, "Dicom.Client.20211213.log")));
                // The copy does not keep the root's remoting port 1971; the second copy ends up
                // with 1973.
                Assert.Equal(1973, ConfigurationInfoManager.GetNodeRemotingFile(second.PathInstallation).Port);
                NodeConfigurationFileModel configuration = ConfigurationInfoManager.GetNodeConfigurationFile(second.PathInstallation);
                // The copy's directory, node and DICOM settings are blanked, and its registration
                // starts empty instead of repeating the root's guid.
                Assert.Equal(("", "", "", ""), (configuration.DirectoryWS, configuration.NodeName, configuration.DicomServer, configuration.DicomEndPoint));
                NodeInfoRegistrationModel registration = NodeInfoRegistrationManager.LoadNodeInfoRegistration(second.PathInstallation);
                Assert.Equal(("", ""), (registration.NodeGuid, registration.NodeName));
                Assert.Empty(registration.FoldersIn);

                // The root given as a relative path still sees the agents beside it.
                string currentDirectory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = agents.Directory;
                try
                {
                    // Two copies already exist, so the next one gets index 3.
                    Assert.Equal(3, agents.Service.NewAgentDuplicator("DATUM Agent").Index);
                }
                finally
                {
                    // This is restored in finally because the current directory is process-wide
                    // and a failed assert must not leave it changed.
                    Environment.CurrentDirectory = currentDirectory;
                }
            }
        }

        [Fact]
        public async Task UpdateAgent_CopiesProgramFilesAndKeepsTheAgentsOwnFiles()
        {
            using (var agents = new AgentFolders())
            {
                string agent = agents.AddAgent("DATUM Agent01");
                NodeInfoRegistrationManager.SaveNodeGuidName(agent, Guid.NewGuid().ToString(), "NODE-01");
                // The agent's registration text is kept so the test can later prove the update
                // left it untouched.
                string agentRegistration = File.ReadAllText(Path.Combine(agent, "NodeInfoRegistration.json"));
                NodeInfoRegistrationManager.SaveNodeGuidName(agents.Root, Guid.NewGuid().ToString(), "NODE-ROOT");
                // The root's own files are overwritten with marker text, so finding the original
                // text in the agent shows they were not copied.
                foreach (string name in new[] { "Agent.exe.config", "remoting.config", "service.config" })
                    File.WriteAllText(Path.Combine(agents.Root, name), "<root />");
                File.WriteAllText(Path.Combine(agents.Root, "Program.dll"), "new version");

                await agents.Service.UpdateAgent(agents.Root, agent, "", "2.0.0.0");

                Assert.Equal("Response Refresh Groups Request: ok", agents.Log.Last().Message);
                Assert.Equal("new version", File.ReadAllText(Path.Combine(agent, "Program.dll")));
                Assert.Equal(AgentFolders.AgentConfig, File.ReadAllText(Path.Combine(agent, "Agent.exe.config")));
                Assert.Equal(AgentFolders.RemotingConfig, File.ReadAllText(Path.Combine(agent, "remoting.config")));
                Assert.Equal(AgentFolders.ServiceConfig, File.ReadAllText(Path.Combine(agent, "service.config")));
                Assert.Equal(agentRegistration, File.ReadAllText(Path.Combine(agent, "NodeInfoRegistration.json")));

                // ThrowsAsync expects exactly Exception, not a subclass; a missing root and a
                // missing agent folder must both fail that way.
                await Assert.ThrowsAsync<Exception>(() => agents.Service.UpdateAgent(Path.Combine(agents.Directory, "missing"), agent, "", "2.0.0.0"));
                await Assert.ThrowsAsync<Exception>(() => agents.Service.UpdateAgent(agents.Root, Path.Combine(agents.Directory, "DATUM Agent09"), "", "2.0.0.0"));
            }
        }

        [Fact]
        public async Task Folders_AreSavedAndReadBack_AndASiblingsFolderIsRefused()
        {
            using (var agents = new AgentFolders("DATUM Agent01"))
            {
                // The SDI flow and the NoSDI flow are both enabled, each with its own new folder.
                var config = new AgentConfig
                {
                    InvioRicezioneSdiEnable = true, FolderIn = agents.Folder("in"), FolderOut1 = agents.Folder("out1"), FolderOut2 = agents.Folder("out2"),
                    NoSDIEnable = true, FolderInNoSdi = agents.Folder("nosdi")
                };

                Assert.True(await agents.Service.SaveInOutFolders(agents.Root, config, StandardFolders));

                // Discards skip the folders of the flows that were not enabled.
                agents.Service.GetClientFolders(agents.Root, out bool sdi, out string in01, out string out01, out string out02,
                    out bool noSdi, out string pathNoSdi, out bool passive, out _, out bool nso, out _,
                    out bool erpPack, out _, out _, out _, out bool analogici, out _);
                Assert.Equal((true, config.FolderIn, config.FolderOut1, config.FolderOut2), (sdi, in01, out01, out02));
                Assert.Equal((true, config.FolderInNoSdi), (noSdi, pathNoSdi));
                Assert.False(passive || nso || erpPack || analogici);
                // The standard folder is stored next to the client folder, under the In_Standard
                // type.
                Assert.Equal(@"C:\Standard\In01", NodeInfoRegistrationManager.LoadNodeInfoRegistration(agents.Root).FoldersIn.Single(f => f.Type == TypeFolder.In_Standard).StandardFolder);

                string sibling = Path.Combine(agents.Directory, "DATUM Agent01");
                // The sibling reuses the root's NoSDI folder, so the save is refused, a warning is
                // logged and its registration stays without folders.
                var conflict = new AgentConfig { NoSDIEnable = true, FolderInNoSdi = config.FolderInNoSdi };
                Assert.False(await agents.Service.SaveInOutFolders(sibling, conflict, StandardFolders));
                Assert.Contains(agents.Log, m => m.Type == TypeMessage.Warning && m.Message.Contains("conflict with other folders"));
                Assert.Empty(NodeInfoRegistrationManager.LoadNodeInfoRegistration(sibling).FoldersIn);
            }
        }

        [Fact]
        public void CheckFolders_RefusesEachBrokenRule()
        {
            using (var agents = new AgentFolders())
            {
                string in01 = agents.Folder("in"), out01 = agents.Folder("out1"), out02 = agents.Folder("out2");

                // Each config below breaks a single rule and is checked for that rule's message;
                // an empty config selects no flow.
                Assert.Contains("at least one flow type must be selected", Check(new AgentConfig()));
                // Out01's client folder is the same path as the standard C:\Standard\Out01 from
                // StandardFolders.
                Assert.Contains("client folder must be different from service/standard folder",
                    Check(new AgentConfig { FolderIn = in01, FolderOut1 = @"C:\Standard\Out01", FolderOut2 = out02 }));
                // Using one folder as both input and first output breaks the in/out rule.
                Assert.Contains("input folder must be different from output folder",
                    Check(new AgentConfig { FolderIn = in01, FolderOut1 = in01, FolderOut2 = out02 }));
                Assert.Contains("folderInNoSDI does not exists",
                    Check(new AgentConfig { FolderInNoSdi = Path.Combine(agents.Directory, "missing") }));
                // Distinct, existing SDI folders pass even with no enable flag set, and Check
                // returns null on success.
                Assert.Null(Check(new AgentConfig { FolderIn = in01, FolderOut1 = out01, FolderOut2 = out02 }));
            }
        }

        private static string Check(AgentConfig config)
        {
            FolderCheckResult result = AgentManager.BLL.Services.AgentRegisterService.CheckFolders(config, StandardFolders);
            // Every call through this helper asserts that a message appears exactly when the check
            // fails.
            Assert.Equal(result.Message == null, result.IsSuccess);
            return result.Message;
        }

        [Fact]
        public void RegistrationState_FollowsGuidAndFolders()
        {
            using (var agents = new AgentFolders("DATUM Agent01", "DATUM Agent02"))
            {
                string registered = Path.Combine(agents.Directory, "DATUM Agent01"), unregistered = Path.Combine(agents.Directory, "DATUM Agent02");
                string guid = Guid.NewGuid().ToString();
                // One agent gets only a guid, the other only a NoSDI folder, and the root gets
                // nothing.
                NodeInfoRegistrationManager.SaveNodeGuidName(registered, guid, "NODE-01");
                NodeInfoRegistrationManager.SaveInOutFolders(unregistered, false,
                    new List<(string, string, string)> { (nameof(TypeFolder.In_NoSdi), agents.Folder("nosdi"), "") }, new List<(string, string, string)>(),
                    true, false, false, false, false);

                agents.Service.GetInfoRegistration(registered, out string nodeGuid, out _, out _, out bool enabled, out _, out string info);
                // A saved guid marks the agent as registered and turns registration off.
                Assert.Equal((guid, false), (nodeGuid, enabled));
                Assert.StartsWith("Agent Registered on Datum Server", info);

                agents.Service.GetInfoRegistration(unregistered, out _, out _, out _, out enabled, out bool foldersOk, out info);
                // With no guid but valid folders, registration is enabled.
                Assert.Equal((true, true), (enabled, foldersOk));
                Assert.StartsWith("You must register Agent", info);

                agents.Service.GetInfoRegistration(agents.Root, out _, out _, out _, out enabled, out foldersOk, out info);
                // With no guid and no folders, registration stays disabled and the folders are
                // reported as wrong.
                Assert.Equal((false, false), (enabled, foldersOk));
                Assert.StartsWith("Folders not configured properly", info);
            }
        }

        [Fact]
        public void BackupKeepingTime_IsWrittenAndReadBack()
        {
            using (var agents = new AgentFolders())
            {
                Assert.True(agents.Service.SaveBackupKeepingTime(agents.Root, true, 30));
                // Turning the override on stores the days; turning it off below stores
                // int.MinValue even though 30 is passed.
                Assert.Equal(30, ConfigurationInfoManager.GetNodeConfigurationFile(agents.Root).DeleteOldFilesAction_Override_OlderThan_InDays);

                Assert.True(agents.Service.SaveBackupKeepingTime(agents.Root, false, 30));
                Assert.Equal(int.MinValue, ConfigurationInfoManager.GetNodeConfigurationFile(agents.Root).DeleteOldFilesAction_Override_OlderThan_InDays);
            }
        }

        [Fact]
        public void ServiceAccount_PasswordIsStoredEncryptedAndReadBack()
        {
            using (var agents = new AgentFolders())
            {
                // The account and password are written through the configuration manager.
                Assert.True(ConfigurationInfoManager.UpdateNodeServiceFileUsernameAndPassword(agents.Root, @"DOMAIN\svc", "S3cret!pw"));

                NodeServiceFileModel model = ConfigurationInfoManager.GetNodeServiceFile(Path.Combine(agents.Root, ConfigurationInfoManager.SERVICE_CONFIG_FILE));
                Assert.Equal((@"DOMAIN\svc", "S3cret!pw", 8090), (model.AccountName, model.Password, model.Port));
                // The plain password must not appear in the file, while reading back returns it in
                // clear and keeps port 8090 from ServiceConfig.
                Assert.DoesNotContain("S3cret!pw", File.ReadAllText(Path.Combine(agents.Root, ConfigurationInfoManager.SERVICE_CONFIG_FILE)));
            }
        }

        [Fact]
        public void PartitaIva_IsSavedAndReadBack()
        {
            using (var agents = new AgentFolders())
            {
                // The value is written through the registration file and read back through the
                // service.
                NodeInfoRegistrationManager.SavePartitaIva(agents.Root, "01234567890");

                Assert.Equal("01234567890", agents.Service.GetPartitaIvaAgentRegistration(agents.Root));
            }
        }

        [Fact]
        public void Messages_ReachTheHandlersOfTheirTypeUntilUnregistered()
        {
            using (var agents = new AgentFolders())
            {
                var received = new List<ChangeInfoAgentMessage>();
                // RegisterHandler returns the delegate that UnregisterHandler needs.
                Action<ChangeInfoAgentMessage> handler = agents.Aggregator.RegisterHandler<ChangeInfoAgentMessage>(received.Add);

                agents.Service.SendAgentInfo("first", 3);
                agents.Aggregator.UnregisterHandler(handler);
                // This is sent after unregistering, so only "first" arrives.
                agents.Service.SendAgentInfo("second", 3);

                Assert.Equal("first", Assert.Single(received).Info);
                // A ChangeInfoAgentMessage reaches only handlers of its own type, not the
                // fixture's AddLogMessage collector.
                Assert.DoesNotContain(agents.Log, m => m.Message == "first");
            }
        }
    }
}
