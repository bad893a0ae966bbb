using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Services;
using RemoteServices;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AgentManager.Tests
{
    /// <summary>
    /// Agent installations in a temp directory: a root "DATUM Agent" and numbered siblings, each
    /// with an Agent.exe that carries a file version and the three configuration files. It also
    /// collects the log view's messages while it lives, and starts the remote services' stand-in
    /// where the settings point.
    /// </summary>
    public sealed class AgentFolders : IDisposable
    {
        /// <summary>
        /// Tests compare an agent's Agent.exe.config with this exact text after an update, and
        /// expect its four settings to be blanked in a duplicate.
        /// </summary>
        public const string AgentConfig =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"Other\" value=\"1\" /></appSettings>" +
            "<applicationSettings><Velderen.Communications.Properties.Settings>" +
            "<setting name=\"it_velderen_dicom_DirectoryWS_DirectoryWS\" serializeAs=\"String\"><value>http://directory/ws</value></setting>" +
            "<setting name=\"NodeName\" serializeAs=\"String\"><value>NODE-ROOT</value></setting>" +
            "<setting name=\"DicomServer\" serializeAs=\"String\"><value>dicom-server</value></setting>" +
            "<setting name=\"DicomEndpoint\" serializeAs=\"String\"><value>dicom-endpoint</value></setting>" +
            "</Velderen.Communications.Properties.Settings></applicationSettings></configuration>";
        /// <summary>
        /// The password test reads back port 8090 and replaces the account; the password starts
        /// empty and marked as not encrypted.
        /// </summary>
        public const string ServiceConfig =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><ServiceConfig><WebServer><Port>8090</Port></WebServer>" +
            "<ServiceAccount><AccountName>agent-user</AccountName><Password></Password><IsPasswordEncrypted>false</IsPasswordEncrypted></ServiceAccount></ServiceConfig>";
        public const string RemotingConfig =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><system.runtime.remoting><application><channels>" +
            "<channel ref=\"tcp\" port=\"1971\" /></channels></application></system.runtime.remoting></configuration>";

        /// <summary>
        /// Only one listener exists per process, so every later fixture reuses it instead of
        /// binding the same port again; the port is taken from the ServerToken_UriPath setting.
        /// </summary>
        private static readonly Lazy<StandInServer> RemoteServicesStandIn = new Lazy<StandInServer>(() =>
        {
            var server = new StandInServer(new Uri(ConfigurationManager.AppSettings["ServerToken_UriPath"]).Port);
            server.Start();
            return server;
        });

        public readonly List<AddLogMessage> Log = new List<AddLogMessage>();
        public readonly EventAggregator Aggregator;
        public readonly AgentRegisterService Service = new AgentRegisterService();
        public readonly string Directory;

        public AgentFolders(params string[] siblings)
        {
            // The aggregator is made without a context, so the tests' messages are delivered at once.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            Aggregator = EventAggregator.GetInstance();
            // The caller's context is restored, so only the aggregator's creation ran without one.
            SynchronizationContext.SetSynchronizationContext(context);
            Aggregator.RegisterHandler<AddLogMessage>(Log.Add);
            _ = RemoteServicesStandIn.Value;

            // Each fixture gets a new folder, so files left by one test never meet the next.
            Directory = Path.Combine(Path.GetTempPath(), "agents-" + Guid.NewGuid().ToString("N"));
            AddAgent(Root);
            foreach (string sibling in siblings)
                AddAgent(sibling);
        }

        public string Root => Path.Combine(Directory, "DATUM Agent");

        public string AddAgent(string path)
        {
            // If an absolute path is given, it replaces Directory, because Path.Combine keeps the
            // last rooted part.
            path = Path.Combine(Directory, path);
            System.IO.Directory.CreateDirectory(path);
            // The BLL assembly file is copied as Agent.exe, so each agent carries a real file
            // version; passing true overwrites an existing copy.
            File.Copy(typeof(AgentRegisterService).Assembly.Location, Path.Combine(path, "Agent.exe"), true);
            File.WriteAllText(Path.Combine(path, "Agent.exe.config"), AgentConfig);
            File.WriteAllText(Path.Combine(path, "service.config"), ServiceConfig);
            File.WriteAllText(Path.Combine(path, "remoting.config"), RemotingConfig);
            return path;
        }

        public string Folder(string name)
        {
            // Calling this twice with one name returns the same folder, since CreateDirectory
            // accepts a folder that already exists.
            string path = Path.Combine(Directory, "folders", name);
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        public void Dispose()
        {
            // The handler is removed before the folder is deleted, so messages sent later no
            // longer land in this fixture's list.
            Aggregator.UnregisterHandler<AddLogMessage>(Log.Add);
            System.IO.Directory.Delete(Directory, true);
        }
    }
}
