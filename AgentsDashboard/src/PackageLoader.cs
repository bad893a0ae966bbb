using AgentManager.BLL.Tools;
using Serilog;
using System.Configuration;
using System.IO;

namespace AgentsDashboard
{
    /// <summary>
    /// Finds the root agent's installation from the dashboard's settings.
    /// </summary>
    public static class PackageLoader
    {
        /// <summary>
        /// The full path of the AgentFolderInstallation setting when that folder holds Agent.exe,
        /// else string.Empty.
        /// </summary>
        public static string LoadAgentFolderInstallation()
        {
            string folder = ConfigurationManager.AppSettings["AgentFolderInstallation"];
            if (string.IsNullOrEmpty(folder) || !Duplicator.IsExistRootAgent(folder))
            {
                Log.Warning($"Agent installation not found in \"{folder}\" (AgentFolderInstallation)");
                return string.Empty;
            }
            return new DirectoryInfo(folder).FullName;
        }
    }
}
