using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using AgentManager.BLL.Utility;
using System;
using System.IO;

namespace AgentManager.BLL.Tools
{
    /// <summary>
    /// Creates numbered agents next to the root agent folder and refreshes them from it.
    /// </summary>
    public class Duplicator
    {

        /// <summary>
        /// Creare un nuovo Agent effetuando una copia del RootAgent
        /// </summary>
        /// <param name="pathRootAgent">Root Agent da voler duplicarlo</param>
        /// <returns>Oggetto Agent da lista agent</returns>
        public static AgentInfo NewAgent(string pathRootAgent)
        {
            // A root folder without Agent.exe counts as missing.
            if (!IsExistRootAgent(pathRootAgent))
            {
                throw new Exception("Root Agent is Not present");
            }
            return CopyRootAgent(pathRootAgent);
        }

        /// <summary>
        /// Esegue una verifica se esiste una cartella RootAgent con all'interno l'eseguibile "Agent.exe"
        /// </summary>
        /// <param name="pathRootAgent">Pth del cartella RootAgent</param>
        /// <returns>True se il rootAgent è presente, in caso contracio False</returns>
        public static bool IsExistRootAgent(string pathRootAgent)
        {
            bool _isExist = false;

            if (System.IO.Directory.Exists(pathRootAgent))
                if (System.IO.File.Exists(Path.Combine(pathRootAgent, "Agent.exe")))
                    _isExist = true;

            return _isExist;
        }

        /// <summary>
        /// Copia l'intero contenuto della cartella Root Agent in avanti una nuova cartella
        /// </summary>
        /// <param name="pathRootAgent">path del Root Agent</param>
        /// <returns>OGgetto contenente le informazioni del nuvo agent appena creato</returns>
        private static AgentInfo CopyRootAgent(string pathRootAgent)
        {
            #region numerazione della cartella "Agent"
            DirectoryInfo di = new DirectoryInfo(pathRootAgent);
            string name = di.Name;
            DirectoryInfo parent = di.Parent;
            string searchPattern = $@"{name}*";
            // The pattern also returns the root folder itself and any sibling whose name merely
            // starts with the root name.
            DirectoryInfo[] dirList = parent.GetDirectories(searchPattern);
            int numerazione = 0;
            bool isFreeNumeration = false;
            // Picks the lowest n from 1 where neither the padded nor the unpadded name exists, in
            // any letter case; with Agent01 and Agent02 present, n is 3.
            while (!isFreeNumeration)
            {
                numerazione++;
                bool isUsed = false;
                foreach (DirectoryInfo directory in dirList)
                {
                    if (StringCompare.IsStringEqualInUpper(directory.FullName, $"{di.FullName}{GetAgentNumeration(numerazione)}") || StringCompare.IsStringEqualInUpper(directory.FullName, $"{di.FullName}{numerazione}"))
                    {
                        isUsed = true;
                        break;
                    }
                }
                if (!isUsed) isFreeNumeration = true;
            }
            #endregion

            #region Copia dell'agent

            string pathAgent = $"{pathRootAgent}{GetAgentNumeration(numerazione)}";
            DirectoryInfo source = new DirectoryInfo(pathRootAgent);
            DirectoryInfo target = new DirectoryInfo(pathAgent);

            CopyDir.CopyAll(source, target);

            // Worked example: agent 3 gets port 1974. Only the remoting channels receive it; the
            // other two files get fresh models.
            int port = 1971 + numerazione;

            // aggiornamento folder base path sui files di configurazione del nuovo agent
            // {
            ConfigurationInfoManager.UpdateNodeConfigurationFile(pathAgent, new NodeConfigurationFileModel());
            // These calls log and swallow their errors, so the agent is returned even if its
            // config files were not rewritten.
            ConfigurationInfoManager.UpdateNodeServiceFile(pathAgent, new NodeServiceFileModel());
            ConfigurationInfoManager.UpdateNodeRemotingFile(
                pathAgent,
                new NodeRemotingFileModel
                {
                    Port = port
                });
            // }

            NodeInfoRegistrationManager.SaveNodeGuidName(pathAgent, nodeGuid: "", nodeName: "");

            // Header is the new folder name, e.g. Agent03, and Index is the number chosen above.
            return new AgentInfo
            {
                Header = System.IO.Path.GetFileName(pathAgent),
                PathInstallation = pathAgent,
                Index = numerazione
            };
            #endregion
        }

        /// <summary>
        /// Get dell'indice numero formattato
        /// </summary>
        /// <param name="index">numero indice</param>
        /// <returns>numero indice formattato</returns>
        private static string GetAgentNumeration(int index)
        {
            // Pads to at least two digits: 7 gives "07", 12 gives "12", 123 gives "123".
            return $"{index}".PadLeft(2, '0');
        }

        public static void UpdateAgent(string pathRootAgent, string pathAgent)
        {
            UpdateFromRootAgent(pathRootAgent, pathAgent);
        }

        public static void UpdateFromRootAgent(string pathRootAgent, string pathAgent)
        {
            #region Copia dell'agent

            DirectoryInfo source = new DirectoryInfo(pathRootAgent);
            DirectoryInfo target = new DirectoryInfo(pathAgent);

            // Overwrites program files while keeping each agent's config and registration files.
            CopyDir.UpdateAll(source, target);
            #endregion
        }
    }
}
