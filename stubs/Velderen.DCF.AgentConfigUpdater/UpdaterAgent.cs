// Stand-in for the maker's Velderen.DCF.AgentConfigUpdater, which can't be had here. Its update
// rules are unknown, so this plain stand-in leaves the agent's Agent.exe.config as it is.
using System.IO;

namespace Velderen.DCF.AgentConfigUpdater
{
    public static class UpdaterAgent
    {
        /// <summary>
        /// Keeps the given Agent.exe.config unchanged; a missing file is an error.
        /// </summary>
        public static void UpdateAgentConfig(string agentExeConfigPath)
        {
            if (!File.Exists(agentExeConfigPath))
                throw new FileNotFoundException("Agent configuration file not found", agentExeConfigPath);
        }
    }
}
