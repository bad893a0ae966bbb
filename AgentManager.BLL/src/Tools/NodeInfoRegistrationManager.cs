using AgentManager.BLL.Models;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Reads and writes the registration file NodeInfoRegistration.json in an agent's folder.
    /// </summary>
    public static class NodeInfoRegistrationManager
    {
        /// <summary>
        /// CopyDir keeps the same name out of copies and updates.
        /// </summary>
        private const string NODE_INFO_REGISTRATION_FILE = "NodeInfoRegistration.json";

        /// <summary>
        /// Gives a new, empty registration when the agent has no file yet.
        /// </summary>
        public static NodeInfoRegistrationModel LoadNodeInfoRegistration(string path)
        {
            string fileName = Path.Combine(path, NODE_INFO_REGISTRATION_FILE);
            if (!File.Exists(fileName))
                return new NodeInfoRegistrationModel();

            return JsonConvert.DeserializeObject<NodeInfoRegistrationModel>(File.ReadAllText(fileName));
        }

        /// <summary>
        /// Replaces the In and Out folders with the given (TypeFolder name, client folder, standard
        /// folder) lists; the enable flags are implied by the lists.
        /// </summary>
        public static bool SaveInOutFolders(string path,
            bool invioRicezioneSdiEnable, List<(string key, string folderClient, string folderStandard)> foldersIn, List<(string key, string folderClient, string folderStandard)> foldersOut,
            bool noSDIEnable,
            bool passiveCassettoFiscaleEnable,
            bool ordiniNSOEnable,
            bool erpPackEnable,
            bool docAnalogiciEnable)
        {
            return Save(path, model =>
            {
                model.FoldersIn = foldersIn.Select(ToLinkedFolders).ToList();
                model.FoldersOut = foldersOut.Select(ToLinkedFolders).ToList();
            });
        }

        public static bool SaveNodeGuidName(string path, string nodeGuid, string nodeName)
        {
            return Save(path, model =>
            {
                model.NodeGuid = nodeGuid;
                model.NodeName = nodeName;
            });
        }

        public static bool SaveNodeLicense(string path, string nodeLicense)
        {
            return Save(path, model => model.NodeLicense = nodeLicense);
        }

        public static bool SavePartitaIva(string path, string partitaIva)
        {
            return Save(path, model => model.PartitaIva = partitaIva);
        }

        private static LinkedFolders ToLinkedFolders((string key, string folderClient, string folderStandard) folder)
        {
            return new LinkedFolders
            {
                Type = (TypeFolder)Enum.Parse(typeof(TypeFolder), folder.key),
                ClientFolder = folder.folderClient,
                StandardFolder = folder.folderStandard
            };
        }

        /// <summary>
        /// Loads the registration (or a new one), changes it and writes the file back.
        /// </summary>
        private static bool Save(string path, Action<NodeInfoRegistrationModel> change)
        {
            string fileName = Path.Combine(path, NODE_INFO_REGISTRATION_FILE);
            Log.Information($"Save Node Info Registration \"{fileName}\"");

            try
            {
                NodeInfoRegistrationModel model = LoadNodeInfoRegistration(path);
                change(model);
                File.WriteAllText(fileName, JsonConvert.SerializeObject(model, Formatting.Indented));
                return true;
            }
            catch (Exception e)
            {
                Log.Error(e.LogException($"Impossible Save Node Info Registration \"{fileName}\""));
                return false;
            }
        }
    }
}
