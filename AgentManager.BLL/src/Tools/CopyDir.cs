/*
 * Copies one agent folder onto another on disk. CopyAll copies every file and, by recursion, every
 * subdirectory, but skips the registration file and matching log files. UpdateAll copies only the
 * top-level files, leaving out a fixed list of per-agent configuration files. It then passes the
 * target's Agent.exe.config to UpdaterAgent.UpdateAgentConfig. Each copied file is logged through
 * Serilog and sent as an AddLogMessage through the event aggregator singleton, and existing files
 * are overwritten.
 */
using AgentManager.BLL.EventAggregator;
using Velderen.DCF.AgentConfigUpdater;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AgentManager.BLL.Tools
{
    public class CopyDir
    {
        /// <summary>
        /// Copia (ricorsiva) di un direcory e file in avanti nuova cartella
        /// </summary>
        /// <param name="source">Cartella da voler duplicare</param>
        /// <param name="target">Cartella di destinazione della copia</param>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // Paths equal apart from letter case make the call do nothing, so copying a folder
            // onto its own path changes no file.
            if(source.FullName.ToLower() == target.FullName.ToLower())
            {

            }
            else
            {
                // Check if the target directory exists, if not, create it.
                if(Directory.Exists(target.FullName) == false)
                {
                    Directory.CreateDirectory(target.FullName);
                }

                // The pattern is unanchored and its dots match any character. Any name containing
                // "Dicom", a character, "Client", anything, a character and "log" is skipped. For
                // example, Dicom.Client.trace.log is skipped.
                Regex regexOBJ = new Regex(@"Dicom.Client.*.log");

                // Copy each file into it's new directory.
                foreach(FileInfo fi in source.GetFiles())
                {
                    // tutti i file escluso NodeInfoRegistration.json e file di log (di azione)
                    if (fi.Name != "NodeInfoRegistration.json" && !regexOBJ.IsMatch(fi.Name))
                    {
                        string message = $@"Copying {target.FullName}\{fi.Name}";
                        Log.Information(message);

                        EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Information, Message = message, Date = DateTime.Now });
                        fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                    }
                }

                // Copy each subdirectory using recursion.
                foreach(DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    // CreateSubdirectory makes the matching child under the target, and the
                    // recursive call then copies that child's files and deeper folders.
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                    CopyAll(diSourceSubDir, nextTargetSubDir);
                }
            }
        }

        /// <summary>
        /// Unlike CopyAll, this copies no subdirectories, and a single failed copy stops the whole
        /// update.
        /// </summary>
        public static void UpdateAll(DirectoryInfo sourceDir, DirectoryInfo targetDir)
        {
            if (sourceDir.FullName.ToLower() == targetDir.FullName.ToLower())
            {
            }
            else
            {
                // Check if the target directory exists, if not, create it.
                if (Directory.Exists(targetDir.FullName) == false)
                {
                    Directory.CreateDirectory(targetDir.FullName);
                }
                // Names are matched exactly, letter case included. These per-agent files are never
                // copied, so the target keeps its own configuration, registration and task files.
                List<string> fileNotToModify = new List<string>
                {
                    "Agent.exe.config",
                    "remoting.config",
                    "service.config",
                    "NodeInfoRegistration.json",
                    "local.nodes.xml",
                    "WSTasks.xml"
                };
                // Copy file into it's new directory.
                foreach (FileInfo fi in sourceDir.GetFiles())
                {
                    bool isInNotToModifyList = fileNotToModify.Contains(fi.Name);

                    if (!isInNotToModifyList)
                    {
                        string message = $@"Copying {targetDir.FullName}\{fi.Name}";
                        Log.Information(message);

                        EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Information, Message = message, Date = DateTime.Now });
                        
                        try
                        {
                            fi.CopyTo(Path.Combine(targetDir.ToString(), fi.Name), true);
                        }
                        catch (Exception ex)
                        {
                            Log.Information(ex.Message);
                            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Error, Message = ex.Message, Date = DateTime.Now });
                            // The error is logged and sent as an error message, then rethrown. The
                            // remaining files and the Agent.exe.config update are then skipped.
                            throw;
                        }
                    }
                }

                // agent.exe.config si aggiorna da ConfigurationUpdater
                // {
                UpdaterAgent.UpdateAgentConfig(Path.Combine(targetDir.FullName, "Agent.exe.config"));
                // }
            }
        }
    }
}
