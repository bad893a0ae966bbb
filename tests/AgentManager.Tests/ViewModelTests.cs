/*
 * Tests the logger and configuration-tabs view models against temporary agent folders from
 * AgentFolders and the shared event aggregator. Most tests go through ConfigurationTabsModel.Run,
 * so the view model lives on a Dispatcher thread. They write settings with
 * NodeInfoRegistrationManager, select an agent with an AgentInfo message, and then check
 * view-model properties, files on disk and the log that AgentFolders collects. Handlers a test
 * registers or attaches are removed in finally blocks, so messages from later tests never reach
 * them.
 */
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using AgentManager.BLL.Tools;
using AgentManager.BLL.ViewModels;
using AgentsDashboard.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace AgentManager.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void LogView_AppendsEachMessageWithTimeAndLevel()
        {
            using (var agents = new AgentFolders())
            {
                var logger = new LoggerViewModel();
                var date = new DateTime(2026, 12, 14, 21, 15, 2, 123);
                try
                {
                    agents.Aggregator.SendMessage(new AddLogMessage { Type = TypeMessage.Information, Message = "started", Date = date });
                    agents.Aggregator.SendMessage(new AddLogMessage { Type = TypeMessage.Warning, Message = "conflict", Date = date });
                    agents.Aggregator.SendMessage(new AddLogMessage { Type = TypeMessage.Error, Message = "failed", Date = date });
                }
                finally
                {
                    // Detached in finally so this logger stops receiving AddLogMessage even if a
                    // send throws.
                    ConfigurationTabsModel.Detach<AddLogMessage>(logger, "AddLogHandler");
                }

                // Each entry is the bracketed timestamp with milliseconds, then INFO, WARN or ERR
                // for the three types in send order, then the message and CRLF.
                Assert.Equal("[14/12/26 21:15:02.123] INFO: started\r\n[14/12/26 21:15:02.123] WARN: conflict\r\n[14/12/26 21:15:02.123] ERR: failed\r\n",
                    logger.LogAutomaticRegistration);
            }
        }

        [Fact]
        public void StatusPoll_SendsAStatusForEveryAgentUnderItsIndex()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                var statuses = new List<ChangeStatusAgentMessage>();
                // Passing statuses.Add twice makes two delegates that compare equal, which lets
                // the unregister in finally remove this one.
                tabs.Agents.Aggregator.RegisterHandler<ChangeStatusAgentMessage>(statuses.Add);
                try
                {
                    // The statuses must arrive during this call, because the handler is removed
                    // right after and the assertions read the list afterwards.
                    tabs.ViewModel.SetRootPath(tabs.Agents.Root);
                }
                finally
                {
                    tabs.Agents.Aggregator.UnregisterHandler<ChangeStatusAgentMessage>(statuses.Add);
                }

                // With siblings ending 01 and 03 the expected indexes are 0, 1 and 3: one status
                // at 0 and each sibling at the number in its name. OrderBy makes arrival order
                // irrelevant.
                Assert.Equal(new[] { 0, 1, 3 }, statuses.Select(s => s.Index).OrderBy(i => i));
                Assert.All(statuses, s => Assert.Equal((int)StatusAgent.NotCompleted, s.Status));
                await Task.CompletedTask;
            }, "DATUM Agent01", "DATUM Agent03");
        }

        [Fact]
        public void SelectingAnAgent_FillsTheTabsFromItsFiles()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                string agent = Path.Combine(tabs.Agents.Directory, "DATUM Agent01");
                string in01 = tabs.Agents.Folder("in"), out01 = tabs.Agents.Folder("out1"), out02 = tabs.Agents.Folder("out2"), noSdi = tabs.Agents.Folder("nosdi");
                // Each tuple is the folder type's name, the client folder and its paired path;
                // In_NoSdi has an empty paired path.
                NodeInfoRegistrationManager.SaveInOutFolders(agent, true,
                    new List<(string, string, string)> { (nameof(TypeFolder.In_Standard), in01, @"C:\DicomFTP\Input01"), (nameof(TypeFolder.In_NoSdi), noSdi, "") },
                    new List<(string, string, string)> { (nameof(TypeFolder.Out_Export), out01, @"C:\DicomFTP\Output01"), (nameof(TypeFolder.Out_Notification), out02, @"C:\DicomFTP\Output02") },
                    true, false, false, false, false);
                NodeInfoRegistrationManager.SaveNodeLicense(agent, "LIC-0001");
                NodeInfoRegistrationManager.SavePartitaIva(agent, "01234567890");

                await tabs.Select("DATUM Agent01", 1);

                ConfiguratorTabsViewModel vm = tabs.ViewModel;
                // Comparing tuples checks several properties in one assertion and shows all of
                // them on failure.
                Assert.Equal((true, in01, out01, out02), (vm.InvioRicezioneSdiEnable, vm.FolderIn01Client, vm.FolderOut01Client, vm.FolderOut02Client));
                Assert.Equal((true, noSdi, false, false), (vm.NoSdiEnable, vm.FolderInNoSDI, vm.ErpPackEnable, vm.DocAnalogiciEnable));
                Assert.Equal(("LIC-0001", "01234567890"), (vm.NodeLicense, vm.PartitaIva));
                Assert.StartsWith("You must register Agent", vm.InfoRegistration);
                // None of these values is saved in this test; they come from the configuration
                // AgentFolders writes for the agent.
                Assert.Equal(("http://directory/ws", "NODE-ROOT", 1971, 8090, "agent-user"), (vm.DirectoryAddress, vm.NodeName, vm.CommunicationPort, vm.WebServerPort, vm.AccountName));
                // The expected path is joined with a backslash, not with Path.Combine.
                Assert.Equal(agent + "\\Agent.exe", vm.ServiceExecutablePath);
                Assert.Equal("Service NOT Registered", vm.StatusService);
            }, "DATUM Agent01");
        }

        [Fact]
        public void Folders_CheckLogsTheRuleAndASiblingsFolderIsNotSaved()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                ConfiguratorTabsViewModel vm = tabs.ViewModel;
                // With no flow type enabled, the check fails and logs the rule as an error.
                Assert.False(vm.CheckFolders().IsSuccess);
                Assert.Contains(tabs.Agents.Log, m => m.Type == TypeMessage.Error && m.Message.Contains("at least one flow type must be selected"));

                string noSdi = tabs.Agents.Folder("nosdi");
                // The NoSdi folder is saved for the root agent, and then Agent01 tries to use the
                // same folder, so the save must be refused.
                NodeInfoRegistrationManager.SaveInOutFolders(tabs.Agents.Root, false,
                    new List<(string, string, string)> { (nameof(TypeFolder.In_NoSdi), noSdi, "") }, new List<(string, string, string)>(),
                    true, false, false, false, false);
                vm.PathInstallation = Path.Combine(tabs.Agents.Directory, "DATUM Agent01");
                vm.NoSdiEnable = true;
                vm.FolderInNoSDI = noSdi;

                Assert.False(await vm.SaveInOutFolders());
            }, "DATUM Agent01");
        }

        [Fact]
        public void GenerateFolderTree_CreatesTheListedFolders()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                string currentDirectory = Environment.CurrentDirectory;
                // The current directory is process-wide, so it points at a temporary folder only
                // during the call and is restored in finally.
                Environment.CurrentDirectory = tabs.Agents.Folder("tree");
                try
                {
                    tabs.ViewModel.GenerateFolderTree();

                    // The second argument names the missing folder in the failure message.
                    foreach (string folder in new[] { @"C:\Dicom", @"C:\DicomFTP", @"C:\Upload", @"C:\Temp", @"C:\DicomFTP\Input01", @"C:\DicomFTP\Output02", @"C:\DicomFTP\Proc" })
                        Assert.True(Directory.Exists(folder), folder);
                }
                finally
                {
                    Environment.CurrentDirectory = currentDirectory;
                }
                await Task.CompletedTask;
            });
        }

        [Fact]
        public void Collaudo_WritesTheInvoiceAndReadsTheReport()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                ConfiguratorTabsViewModel vm = tabs.ViewModel;
                string in01 = tabs.Agents.Folder("in"), out02 = tabs.Agents.Folder("out2");
                // Selecting first gives the view model the agent's path and header, which the
                // invoice's file name is built from.
                await tabs.Select("DATUM Agent01", 1);
                vm.FolderIn01Client = in01;
                vm.FolderOut02Client = out02;

                vm.StartCollaudo();

                string invoice = File.ReadAllText(Path.Combine(in01, "fattura_collaudo_scarto_DATUMAgent01.xml"));
                Assert.Contains("<TipoDocumento>TD</TipoDocumento>", invoice);
                Assert.Contains("<CodiceDestinatario>HNX0L9X</CodiceDestinatario>", invoice);
                // Selecting again recomputes the countdown, which must fall within the 30-minute
                // maximum, between 29 and 30 minutes.
                Assert.Equal(30, vm.MaxDurationCollaudoCountDownMinutes);
                await tabs.Select("DATUM Agent01", 1);
                Assert.InRange(vm.ValueCollaudoCountDown, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(30));

                // This ReturnErr text must lead to OK and the report file being consumed; the
                // second report below, with a different ReturnErr, must lead to Error.
                string report = WriteReport(out02, "FPR12 CodMit: 00000000000 CodDest: HNX0L9X NumDoc: COLLAUDO Errore: Paese trasmittente non valido, Tipo documento non valido, Tipo Documento TD non trovato");
                await ConfigurationTabsModel.Until(() => vm.StatusCollaudo == (int)CollaudoStates.OK);
                Assert.False(File.Exists(report));

                // The folders are set again before the second run, which goes through the same
                // StartCollaudo path.
                vm.FolderIn01Client = in01;
                vm.FolderOut02Client = out02;
                vm.StartCollaudo();
                WriteReport(out02, "FPR12 CodMit: 00000000000 CodDest: HNX0L9X NumDoc: COLLAUDO Errore: File non conforme al formato");
                await ConfigurationTabsModel.Until(() => vm.StatusCollaudo == (int)CollaudoStates.Error);
            }, "DATUM Agent01");
        }

        private static string WriteReport(string folder, string returnErr)
        {
            // The name includes the current time plus one second, down to ten-millionths; the Path
            // element names the invoice file StartCollaudo wrote.
            string report = Path.Combine(folder, $"report_submission_index_{DateTime.Now.AddSeconds(1):yyyyMMddHHmmssfffffff}.xml");
            File.WriteAllText(report,
                "<Report><FileGroup><File><Path>fattura_collaudo_scarto_DATUMAgent01.xml</Path></File>" +
                $"<MoreInfo><Result><ReturnString>KO</ReturnString><ReturnErr>{returnErr}</ReturnErr></Result></MoreInfo></FileGroup></Report>");
            return report;
        }

        [Fact]
        public void RegisterService_WithFoldersThatFailTheCheck_RegistersNothing()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                // No flow type is configured, so the folder check fails and no "Register service"
                // step may be logged.
                await tabs.ViewModel.RegisterService();

                Assert.Contains(tabs.Agents.Log, m => m.Message.Contains("at least one flow type must be selected"));
                Assert.DoesNotContain(tabs.Agents.Log, m => m.Message.StartsWith("Register service"));
            });
        }

        [Fact]
        public void ServiceButtons_StopAPausedOrPendingService()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                // Each of the three states must enable Stop. Pause is checked once, after the
                // loop, with the last status still set.
                foreach (string status in new[] { "Paused", "PausePending", "ContinuePending" })
                {
                    tabs.ViewModel.StatusService = status;
                    Assert.True(tabs.ViewModel.IsEnabledStop, status);
                }
                Assert.True(tabs.ViewModel.IsEnabledPause);
                await Task.CompletedTask;
            });
        }

        [Fact]
        public void Registration_WithAnEmptyLicence_StopsBeforeAnyRequest()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                // An empty licence must end the registration before the GetAccessToken request is
                // sent.
                tabs.ViewModel.NodeLicense = "";

                await tabs.ViewModel.StartAutomaticRegistration();

                Assert.Equal("see Log below!", tabs.ViewModel.InfoRegistration);
                Assert.DoesNotContain(tabs.Agents.Log, m => m.Message.StartsWith("Send GetAccessToken Request"));
            });
        }
    
        [Fact]
        public void Registration_IsRefusedAtTheLicenceCheckAndWritesNothing()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                string agent = Path.Combine(tabs.Agents.Directory, "DATUM Agent01");
                // Enabling only NoSdi with a folder gives the folder check something to pass, so
                // registration reaches the licence check.
                NodeInfoRegistrationManager.SaveInOutFolders(agent, false,
                    new List<(string, string, string)> { (nameof(TypeFolder.In_NoSdi), tabs.Agents.Folder("nosdi"), "") }, new List<(string, string, string)>(),
                    true, false, false, false, false);
                string[] files = { "NodeInfoRegistration.json", "Agent.exe.config", "service.config" };
                // Snapshots of the three files show that the refused registration writes nothing.
                string[] before = files.Select(f => File.ReadAllText(Path.Combine(agent, f))).ToArray();
                await tabs.Select("DATUM Agent01", 1);
                Assert.True(tabs.ViewModel.IsEnabledAutomaticRegistration);
                // The surrounding spaces check that the token request still goes out and the
                // licence check is the step that refuses.
                tabs.ViewModel.NodeLicense = "  LIC-0001 ";

                await tabs.ViewModel.StartAutomaticRegistration();

                Assert.Contains(tabs.Agents.Log, m => m.Message == "Response GetAccessToken Request: ok");
                Assert.Contains(tabs.Agents.Log, m => m.Message.StartsWith(" Response Send Check NodeLicense Request:False"));
                Assert.Equal(before, files.Select(f => File.ReadAllText(Path.Combine(agent, f))));
                // An empty Guid string means the node is still unregistered, and automatic
                // registration stays enabled.
                tabs.Agents.Service.GetInfoRegistration(agent, out string nodeGuid, out _, out _, out bool isEnabledAutomaticRegistration, out _, out _);
                Assert.Equal((Guid.Empty.ToString(), true), (nodeGuid, isEnabledAutomaticRegistration));
            }, "DATUM Agent01");
        }

        [Fact]
        public void Unregistration_IsRefusedAtTheLicenceCheckAndClearsNothing()
        {
            ConfigurationTabsModel.Run(async tabs =>
            {
                string agent = Path.Combine(tabs.Agents.Directory, "DATUM Agent01");
                string guid = Guid.NewGuid().ToString();
                // Saving a Guid and a licence makes the agent registered, which enables
                // unregistration.
                NodeInfoRegistrationManager.SaveNodeGuidName(agent, guid, "NODE-01");
                NodeInfoRegistrationManager.SaveNodeLicense(agent, "LIC-0001");
                string registration = File.ReadAllText(Path.Combine(agent, "NodeInfoRegistration.json"));
                await tabs.Select("DATUM Agent01", 1);
                Assert.True(tabs.ViewModel.IsEnabledAutomaticUNRegistration);

                // The command starts the work without it being awaited here, so the test polls the
                // log for the refused licence check.
                tabs.ViewModel.ApplyAutomaticUNRegistration.Execute(null);

                await ConfigurationTabsModel.Until(() => tabs.Agents.Log.Any(m => m.Message.StartsWith(" Response Send Check NodeLicense Request:False")));
                Assert.Equal("see Log below!", tabs.ViewModel.InfoRegistration);
                // After the refusal, the Guid, the licence and the registration file are all
                // unchanged.
                Assert.Equal((guid, "LIC-0001"), (tabs.ViewModel.NodeGuid, tabs.ViewModel.NodeLicense));
                Assert.Equal(registration, File.ReadAllText(Path.Combine(agent, "NodeInfoRegistration.json")));
            }, "DATUM Agent01");
        }
    }
}
