/*
 * Manages Agent installations that sit side by side in one parent directory, and registers each
 * one with a remote server. Folder settings pass from an AgentConfig through CheckFolders.
 * CompareFoldersWithOtherInstallations then reads the sibling installations via GetClientFolders,
 * and only after that does SaveInOutFolders persist the settings through
 * NodeInfoRegistrationManager. StartRegistrationAsync runs a license check, a registration POST
 * and the local config writes, and GetInfoRegistration reads the result back. HTTP goes through
 * PostURIAsync and GetURIAsync, each with its own HttpClient, with endpoints and credentials taken
 * from _environments. Progress and errors go both to Serilog and to the UI through the
 * EventAggregator singleton, as do agent status and info changes keyed by list index.
 */
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using AgentManager.BLL.Models.Info;
using AgentManager.BLL.Tools;
using AgentManager.BLL.Utility;
using AgentManager.BLL.ViewModels;
using Velderen.DCF.AgentConfigUpdater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AgentManager.BLL.Services
{
    /// <summary>
    /// Classe Service: gestisce tutta la parte riguardante il Registro Agent.
    /// </summary>
    public class AgentRegisterService
    {
        #region CHECK FOLDERS
        /// <summary>
        /// Validates a folder configuration and returns the first failure found. As a side effect
        /// it rewrites all six enable flags on agentConfiguration from which paths are non-empty,
        /// so flags set by the caller are overwritten. The steps run in a fixed order: at least one
        /// flow, a clash with a service folder, an input equal to an output, then existence on
        /// disk. Example: FolderIn "C:\In", FolderOut1 "C:\Out" and an empty FolderOut2 make
        /// InvioRicezioneSdiEnable false. If every other path is empty as well, the result is the
        /// "at least one flow type" failure.
        /// </summary>
        public static FolderCheckResult CheckFolders(AgentConfig agentConfiguration, NameValueCollection appSettings)
        {
            // Null paths become string.Empty so the IsNullOrEmpty tests and string comparisons
            // below never meet null.
            string folderInClient = agentConfiguration.FolderIn == null ? string.Empty : agentConfiguration.FolderIn;
            string folderOutClient01 = agentConfiguration.FolderOut1 == null ? string.Empty : agentConfiguration.FolderOut1;
            string folderOutClient02 = agentConfiguration.FolderOut2 == null ? string.Empty : agentConfiguration.FolderOut2;
            string folderInNoSdi = agentConfiguration.FolderInNoSdi == null ? string.Empty : agentConfiguration.FolderInNoSdi;
            string passiveCassettoFiscaleEnable = agentConfiguration.FolderInPassiveCassettoFiscale == null ? string.Empty : agentConfiguration.FolderInPassiveCassettoFiscale;
            string ordiniNSOEnable = agentConfiguration.FolderInOrdiniNSO == null ? string.Empty : agentConfiguration.FolderInOrdiniNSO;
            string erpPackEnable = agentConfiguration.FolderInErpPack == null ? string.Empty : agentConfiguration.FolderInErpPack;
            string docAnalogiciEnable = agentConfiguration.FolderInDocAnalogici == null ? string.Empty : agentConfiguration.FolderInDocAnalogici;

            // The SDI send/receive flow needs all three paths. If any one is missing, the whole
            // flow is disabled here rather than reported as an error.
            agentConfiguration.InvioRicezioneSdiEnable = !string.IsNullOrEmpty(folderInClient) && !string.IsNullOrEmpty(folderOutClient01) && !string.IsNullOrEmpty(folderOutClient02);
            agentConfiguration.NoSDIEnable = !string.IsNullOrEmpty(folderInNoSdi);
            agentConfiguration.PassiveCassettoFiscaleEnable = !string.IsNullOrEmpty(passiveCassettoFiscaleEnable);
            agentConfiguration.OrdiniNSOEnable = !string.IsNullOrEmpty(ordiniNSOEnable);
            agentConfiguration.ErpPackEnable = !string.IsNullOrEmpty(erpPackEnable);
            agentConfiguration.DocAnalogiciEnable = !string.IsNullOrEmpty(docAnalogiciEnable);

            // *************** CHECK IF AT LEAST ONE SELECTED  *************** 
            if (!(agentConfiguration.InvioRicezioneSdiEnable || agentConfiguration.NoSDIEnable || agentConfiguration.PassiveCassettoFiscaleEnable || agentConfiguration.OrdiniNSOEnable || agentConfiguration.ErpPackEnable || agentConfiguration.DocAnalogiciEnable))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, at least one flow type must be selected." };
            }

            // *************** CHECK IF ALL SELECTED FLOW TYPE ARE SET  *************** 
            if ((agentConfiguration.InvioRicezioneSdiEnable && (string.IsNullOrEmpty(folderInClient) || string.IsNullOrEmpty(folderOutClient01) || string.IsNullOrEmpty(folderOutClient02))) ||
                (agentConfiguration.NoSDIEnable && (string.IsNullOrEmpty(folderInNoSdi))) ||
                (agentConfiguration.PassiveCassettoFiscaleEnable && (string.IsNullOrEmpty(passiveCassettoFiscaleEnable))) ||
                (agentConfiguration.OrdiniNSOEnable && (string.IsNullOrEmpty(ordiniNSOEnable))) ||
                (agentConfiguration.ErpPackEnable && (string.IsNullOrEmpty(erpPackEnable))) ||
                (agentConfiguration.DocAnalogiciEnable && (string.IsNullOrEmpty(docAnalogiciEnable))))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, some folders are empty." };
            };

            // *************** CHECK THAT CLIENTFOLDERS ARE DIFFERENT FROM SERVICE FOLDERS  *************** 
            if ((appSettings["StandardFolderInput01"] != "" && StringCompare.IsStringEqualInUpper(folderInClient, appSettings["StandardFolderInput01"])) ||
                (appSettings["StandardFolderOutput01"] != "" && StringCompare.IsStringEqualInUpper(folderOutClient01, appSettings["StandardFolderOutput01"])) ||
                (appSettings["StandardFolderOutput02"] != "" && StringCompare.IsStringEqualInUpper(folderOutClient02, appSettings["StandardFolderOutput02"])))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, client folder must be different from service/standard folder." };
            }

            // CHECK IF CLIENT FOLDER PATHS ARE EMPTY --> CF (ClientId Folder) 
            if (!string.IsNullOrEmpty(folderInClient) && !string.IsNullOrEmpty(folderOutClient01) && !string.IsNullOrEmpty(folderOutClient02))
            {
                // Plain == is used here, so this comparison is exact and case-sensitive: "C:\In"
                // and "c:\in" pass this step.
                if (folderInClient == folderOutClient01 || folderInClient == folderOutClient02)
                {
                    return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, input folder must be different from output folder." };
                }
            }

            //CHECK IF CF exists
            if (!string.IsNullOrEmpty(folderInClient) && !Directory.Exists(folderInClient))
            {
                // Existence is checked only for non-empty paths and in a fixed order, so when
                // several folders are missing the message names the first. Directory.Exists is
                // evaluated at call time, so the same configuration can pass or fail depending on
                // the current state of the disk.
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderIn does not exists." };
            }
            if (!string.IsNullOrEmpty(folderOutClient01) && !Directory.Exists(folderOutClient01))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderOut1 does not exists." };
            }
            if (!string.IsNullOrEmpty(folderOutClient02) && !Directory.Exists(folderOutClient02))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderOut2 does not exists." };
            }
            if (!string.IsNullOrEmpty(folderInNoSdi) && !Directory.Exists(folderInNoSdi))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderInNoSDI does not exists." };
            }
            if (!string.IsNullOrEmpty(passiveCassettoFiscaleEnable) && !Directory.Exists(passiveCassettoFiscaleEnable))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderInPassiveCassettoFiscale does not exists." };
            }
            if (!string.IsNullOrEmpty(ordiniNSOEnable) && !Directory.Exists(ordiniNSOEnable))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderInOrdiniNSO does not exists." };
            }
            if (!string.IsNullOrEmpty(erpPackEnable) && !Directory.Exists(erpPackEnable))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderInErpPack does not exists." };
            }
            if (!string.IsNullOrEmpty(docAnalogiciEnable) && !Directory.Exists(docAnalogiciEnable))
            {
                return new FolderCheckResult { IsSuccess = false, Message = "Folder paths are not correct, folderInDocAnalogici does not exists." };
            }
            return new FolderCheckResult { IsSuccess = true };
        }
        #endregion


        /// <summary>
        /// Turns the flags and paths of agentConfig into lists of entries, each holding a type
        /// name, a client folder and a standard folder, and persists them once the paths do not
        /// clash with sibling installations. The flags are taken as stored on agentConfig, such as
        /// the values CheckFolders assigns. Returns false on a clash; otherwise it returns whatever
        /// NodeInfoRegistrationManager.SaveInOutFolders returns. An empty pathInstallation makes
        /// the clash check throw ApplicationException, which is not caught here.
        /// </summary>
        public async Task<bool> SaveInOutFolders(string pathInstallation, AgentConfig agentConfig, NameValueCollection appSettings)
        {
            #region Variables
            bool invioRicezioneSdiEnable = agentConfig.InvioRicezioneSdiEnable;
            string folderInClient = agentConfig.FolderIn;
            string folderOutClient1 = agentConfig.FolderOut1;
            string folderOutClient2 = agentConfig.FolderOut2;

            bool noSDIEnable = agentConfig.NoSDIEnable;
            string folderInNoSdi = agentConfig.FolderInNoSdi;

            bool passiveCassettoFiscaleEnable = agentConfig.PassiveCassettoFiscaleEnable;
            string folderInPassiveCassettoFiscale = agentConfig.FolderInPassiveCassettoFiscale;
            bool ordiniNSOEnable = agentConfig.OrdiniNSOEnable;
            string folderInOrdiniNSO = agentConfig.FolderInOrdiniNSO;

            bool erpPackEnable = agentConfig.ErpPackEnable;
            string folderInErpPack = agentConfig.FolderInErpPack;
            string folderOut1ErpPack = agentConfig.FolderOut1ErpPack;
            string folderOut2ErpPack = agentConfig.FolderOut2ErpPack;

            bool docAnalogiciEnable = agentConfig.DocAnalogiciEnable;
            string folderInDocAnalogici = agentConfig.FolderInDocAnalogici;
            #endregion

            bool result = true;

            #region Create FoldersIn And FoldersOut
            // Keys are TypeFolder names, e.g. "In_Standard". Only the three SDI entries carry a
            // standard folder from appSettings; every other entry gets an empty string.
            List<(string key, string folderClient, string folderStandard)> foldersIn = new List<(string key, string folderClient, string folderStandard)>();
            List<(string key, string folderClient, string folderStandard)> foldersOut = new List<(string key, string folderClient, string folderStandard)>();
            
            if (invioRicezioneSdiEnable)
            {
                foldersIn.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.In_Standard), folderInClient, appSettings["StandardFolderInput01"]));
                foldersOut.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.Out_Export), folderOutClient1, appSettings["StandardFolderOutput01"]));
                foldersOut.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.Out_Notification), folderOutClient2, appSettings["StandardFolderOutput02"]));
            }
            
            if (noSDIEnable)
                foldersIn.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.In_NoSdi), folderInNoSdi, ""));
            if (passiveCassettoFiscaleEnable)
                foldersIn.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.In_PassiveCassettoFiscale), folderInPassiveCassettoFiscale, ""));
            if (ordiniNSOEnable)
                foldersIn.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.In_OrdiniNsoCassettoFiscale), folderInOrdiniNSO, ""));
            if (erpPackEnable)
            {
                foldersIn.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.In_ErpPack), folderInErpPack, ""));
                // ErpPack adds one input and two outputs, conservation and notification. Their
                // paths are added as they are, null or empty included.
                foldersOut.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.ErpPackConservation), folderOut1ErpPack, ""));
                foldersOut.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.ErpPackNotification), folderOut2ErpPack, ""));

            }
            if (docAnalogiciEnable)
                foldersIn.Add((Enum.GetName(typeof(TypeFolder), TypeFolder.In_Analogici), folderInDocAnalogici, ""));
            #endregion

            // The clash check runs first on the calling thread, and the save then runs on a
            // thread-pool thread with its bool captured in result. On a clash the same warning
            // text goes to Serilog and to the UI log, and result becomes false.
            if (CompareFoldersWithOtherInstallations(pathInstallation, agentConfig))
            {
                await Task.Run(() =>
                {
                    result = NodeInfoRegistrationManager.SaveInOutFolders(
                        pathInstallation,

                        invioRicezioneSdiEnable, foldersIn, foldersOut,

                        noSDIEnable,

                        passiveCassettoFiscaleEnable,
                        ordiniNSOEnable,

                        erpPackEnable,

                        docAnalogiciEnable
                        );
                });
            }
            else
            {
                result = false;
                string msg = "Impossible Save In/Out Folders \"" + pathInstallation + "\": conflict with other folders";
                Log.Warning(msg);
                EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = TypeMessage.Warning, Message = msg, Date = DateTime.Now });
            }

            return result;
        }


        /// <summary>
        /// Passes the retention flag and the day count unchanged to ConfigurationInfoManager and
        /// returns its result.
        /// </summary>
        public bool SaveBackupKeepingTime(string pathInstallation, bool isEnabledBackupKeepingTime, int backupKeepingTimeInDays)
        {
            return ConfigurationInfoManager.UpdateNodeConfigurationFile_OverrideOlderThan(pathInstallation, isEnabledBackupKeepingTime, backupKeepingTimeInDays);
        }


        /// <summary>
        /// Crea le cartelle se non esistono
        /// </summary>
        /// <param name="folders"> cartelle da creare (STANDARD e CLIENT)  </param>
        /// <returns> true o false </returns>
        public bool CreateFoldersIfNotExist(List<string> folders)
        {
            try
            {
                // Null or empty entries are skipped, and Directory.CreateDirectory also creates
                // any missing parent directories. The first exception ends the loop, so folders
                // created before it stay on disk and false is returned after logging.
                foreach (string f in folders)
                {
                    if (!string.IsNullOrEmpty(f))
                        if (!Directory.Exists(f))
                            Directory.CreateDirectory(f);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns what Duplicator.NewAgent gives for pathInstallation; no work is done here.
        /// </summary>
        public AgentInfo NewAgentDuplicator(string pathInstallation)
        {
            return Duplicator.NewAgent(pathInstallation);
        }

        /// <summary>
        /// Returns false as soon as a folder of agentConfig equals a folder of the matching kind in
        /// another installation. It returns true when no folder matches or there are no other
        /// installations. Siblings are the directories next to pathInstallation whose names start
        /// with "DATUM Agent", excluding the one with the same name, and each is read through
        /// GetClientFolders. All comparisons use ==, so they are exact and case-sensitive.
        /// </summary>
        public bool CompareFoldersWithOtherInstallations(string pathInstallation, AgentConfig agentConfig)
        {
            // The path is rejected up front because the parent directory searched below is derived
            // from it.
            if (string.IsNullOrEmpty(pathInstallation))
                throw new ApplicationException("CompareFoldersWithOtherInstallations: RootPath is EMPTY!! impossible Compare Folders with other installations");

            // The SDI set is cross-checked only when all three paths are filled. Each path is then
            // compared against all three SDI folders of the sibling, so an input here may not be
            // an output there either.
            bool areValuesPresent = !string.IsNullOrEmpty(agentConfig.FolderIn) && !string.IsNullOrEmpty(agentConfig.FolderOut1) && !string.IsNullOrEmpty(agentConfig.FolderOut2);
            bool isNoSdiPresent = !string.IsNullOrEmpty(agentConfig.FolderInNoSdi);

            bool isFolderInPassiveCassettoFiscalePresent = !string.IsNullOrEmpty(agentConfig.FolderInPassiveCassettoFiscale);
            bool isFolderInOrdiniNSOPresent = !string.IsNullOrEmpty(agentConfig.FolderInOrdiniNSO);
            bool isFolderInErpPackPresent = !string.IsNullOrEmpty(agentConfig.FolderInErpPack);
            bool isFolderInDocAnalogiciPresent = !string.IsNullOrEmpty(agentConfig.FolderInDocAnalogici);

            string fIn = agentConfig.FolderIn;
            string fOut01 = agentConfig.FolderOut1;
            string fOut02 = agentConfig.FolderOut2;

            string fNoSdi = agentConfig.FolderInNoSdi;

            string fPassiveCassettoFiscale = agentConfig.FolderInPassiveCassettoFiscale;
            string fOrdiniNSO = agentConfig.FolderInOrdiniNSO;

            string fErpPack = agentConfig.FolderInErpPack;
            string fErpPackCons = agentConfig.FolderOut1ErpPack;
            string fErpNotify = agentConfig.FolderOut2ErpPack;

            string fDocAnalogici = agentConfig.FolderInDocAnalogici;

            //FOLDER
            DirectoryInfo inst = new DirectoryInfo(pathInstallation);
            string instName = inst.Name;
            DirectoryInfo allInstallations = inst.Parent;
            //AGENT
            string searchPattern = "DATUM Agent*";
            // The fixed prefix selects siblings, so installation directories not named "DATUM
            // Agent..." are never compared.
            DirectoryInfo[] listAgents = allInstallations.GetDirectories(searchPattern);

            foreach (DirectoryInfo item in listAgents)
            {
                if (item.Name != instName)
                {

                    // Disabled flows come back from GetClientFolders as string.Empty. Every
                    // current path is compared only when non-empty, so an empty path in a sibling
                    // never counts as a clash.
                    GetClientFolders(item.FullName,
                        out _,
                        out string folderInClient1,
                        out string folderOutClient11,
                        out string folderOutClient21,
                        out _,
                        out string folderInNoSdiClient1,
                        out _,
                        out string folderInPassiveCassettoFiscale1,
                        out _,
                        out string folderInOrdiniNso1,
                        out _,
                        out string folderInErpPack1,
                        out string folderOut1InErpPack1,
                        out string folderOut2InErpPack1,
                        out _,
                        out string folderInDocAnalogici1
                        );

                    if (areValuesPresent)
                    {
                        if (fIn == folderInClient1 || fIn == folderOutClient11 || fIn == folderOutClient21)
                            return false;
                        if (fOut01 == folderInClient1 || fOut01 == folderOutClient11 || fOut01 == folderOutClient21)
                            return false;
                        if (fOut02 == folderInClient1 || fOut02 == folderOutClient11 || fOut02 == folderOutClient21)
                            return false;
                    }

                    // Single-folder flows are compared only like with like, e.g. NoSdi with the
                    // sibling's NoSdi folder, never with folders of other flows.
                    if (isNoSdiPresent)
                        if (fNoSdi == folderInNoSdiClient1)
                            return false;

                    if (isFolderInPassiveCassettoFiscalePresent)
                        if (fPassiveCassettoFiscale == folderInPassiveCassettoFiscale1)
                            return false;

                    if (isFolderInOrdiniNSOPresent)
                        if (fOrdiniNSO == folderInOrdiniNso1)
                            return false;

                    // ErpPack folders are cross-checked as a set as well. The check runs whenever
                    // FolderInErpPack is filled in; an empty ErpPack output path is not compared.
                    if (isFolderInErpPackPresent)
                    {
                        if (fErpPack == folderInErpPack1 || fErpPack == folderOut1InErpPack1 || fErpPack == folderOut2InErpPack1)
                            return false;
                        if (!string.IsNullOrEmpty(fErpPackCons) && (fErpPackCons == folderInErpPack1 || fErpPackCons == folderOut1InErpPack1 || fErpPackCons == folderOut2InErpPack1))
                            return false;
                        if (!string.IsNullOrEmpty(fErpNotify) && (fErpNotify == folderInErpPack1 || fErpNotify == folderOut1InErpPack1 || fErpNotify == folderOut2InErpPack1))
                            return false;
                    }

                    if (isFolderInDocAnalogiciPresent)
                        if (fDocAnalogici == folderInDocAnalogici1)
                            return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Returns the stored PartitaIva as read from the registration; no validation happens here.
        /// </summary>
        public string GetPartitaIvaAgentRegistration(string pathInstallation)
        {
            NodeInfoRegistrationModel m = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation);
            return m.PartitaIva;
        }
        /// <summary>
        /// Reads the stored registration and reports, for each flow, whether it is configured and
        /// what its client folder paths are. A flow is enabled when an entry of its TypeFolder
        /// exists, and its paths are string.Empty when it is not. SingleOrDefault and Single throw
        /// InvalidOperationException if a type appears more than once.
        /// </summary>
        public void GetClientFolders(string pathInstallation,
            out bool invioRicezioneSdiEnable,
            out string pathIn01, out string pathOut01, out string pathOut02,
            out bool noSdiEnable, out string pathNoSdi,
            out bool passiveCassettoFiscaleEnable, out string pathPassiveCassettoFiscaleEnable,
            out bool ordiniNSOEnable, out string pathOrdiniNSO,
            out bool erpPackEnable, out string pathErpPack, out string pathErpPackConservation, out string pathErpPackNotification,
            out bool docAnalogiciEnable, out string pathDocAnalogici)
        {

            NodeInfoRegistrationModel nodeInfoRegistration = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation);

            // SDI counts as enabled only when all three entries exist. For example, In_Standard
            // and Out_Export without Out_Notification give false and three empty paths.
            invioRicezioneSdiEnable = nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_Standard).SingleOrDefault() != null
                && nodeInfoRegistration.FoldersOut.Where(x => x.Type == TypeFolder.Out_Export).SingleOrDefault() != null
                && nodeInfoRegistration.FoldersOut.Where(x => x.Type == TypeFolder.Out_Notification).SingleOrDefault() != null;
            pathIn01 = invioRicezioneSdiEnable ? nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_Standard).Single().ClientFolder : string.Empty;
            pathOut01 = invioRicezioneSdiEnable ? nodeInfoRegistration.FoldersOut.Where(x => x.Type == TypeFolder.Out_Export).Single().ClientFolder : string.Empty;
            pathOut02 = invioRicezioneSdiEnable ? nodeInfoRegistration.FoldersOut.Where(x => x.Type == TypeFolder.Out_Notification).Single().ClientFolder : string.Empty;

            noSdiEnable = nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_NoSdi).SingleOrDefault() != null;
            pathNoSdi = noSdiEnable ? nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_NoSdi).Single().ClientFolder : string.Empty;

            passiveCassettoFiscaleEnable = nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_PassiveCassettoFiscale).SingleOrDefault() != null;
            pathPassiveCassettoFiscaleEnable = passiveCassettoFiscaleEnable ? nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_PassiveCassettoFiscale).Single().ClientFolder : string.Empty;
            ordiniNSOEnable = nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_OrdiniNsoCassettoFiscale).SingleOrDefault() != null;
            pathOrdiniNSO = ordiniNSOEnable ? nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_OrdiniNsoCassettoFiscale).Single().ClientFolder : string.Empty;

            erpPackEnable = nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_ErpPack).SingleOrDefault() != null;
            pathErpPack = erpPackEnable ? nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_ErpPack).Single().ClientFolder : string.Empty;
            // The ErpPack outputs are looked up with Single whenever the input exists, so a
            // registration that holds In_ErpPack without both output entries throws
            // InvalidOperationException.
            pathErpPackConservation = erpPackEnable ? nodeInfoRegistration.FoldersOut.Where(x => x.Type == TypeFolder.ErpPackConservation).Single().ClientFolder : string.Empty;
            pathErpPackNotification = erpPackEnable ? nodeInfoRegistration.FoldersOut.Where(x => x.Type == TypeFolder.ErpPackNotification).Single().ClientFolder : string.Empty;

            docAnalogiciEnable = nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_Analogici).SingleOrDefault() != null;
            pathDocAnalogici = docAnalogiciEnable ? nodeInfoRegistration.FoldersIn.Where(x => x.Type == TypeFolder.In_Analogici).Single().ClientFolder : string.Empty;
        }

        /// <summary>
        /// Aggiorna la lista di istanze agent
        /// </summary>
        /// <param name="agentFolderInstallation"> cartella radice </param>
        /// <returns> ritorna la lista di istanze, viewModel per l'UI</returns>
        public List<AgentListViewModel> RefreshListAgents(string agentFolderInstallation)
        {
            // Builds one view model per matching installation directory with header, path, root
            // flag, version and index; Info is set to "-" for each.
            List<AgentListViewModel> _listAgent = new List<AgentListViewModel>();
            DirectoryInfo inst = new DirectoryInfo(agentFolderInstallation);
            string instName = inst.Name;
            DirectoryInfo allInstallations = inst.Parent;
            // The pattern is the installation's own folder name plus a wildcard, so the
            // installation itself is always in the result alongside siblings whose names extend
            // it.
            string searchPattern = $"{instName}*";
            DirectoryInfo[] listAgents = allInstallations.GetDirectories(searchPattern);
            // The digits after "DATUM Agent" give Index: "DATUM Agent3" yields 3. "DATUM Agent"
            // alone, or a name that does not match, yields an empty group and therefore Index 0.
            Regex r = new Regex(@"DATUM Agent([0-9]*)");
            Random rnd = new Random();

            foreach (DirectoryInfo item in listAgents)
            {
                //CHECK
                GroupCollection groups = r.Match(item.Name).Groups;
                //VERSION                
                string v = GetAgentVersion(item.FullName);

                // IsRoot compares FullName with the given path as plain strings, so only an
                // identically spelled path is marked as root. GetAgentVersion above throws for a
                // directory without Agent.exe, which ends the whole refresh.
                _listAgent.Add(new AgentListViewModel
                {
                    Header = item.Name,
                    PathInstallation = item.FullName,
                    IsRoot = item.FullName == agentFolderInstallation,
                    Status = (StatusAgent)rnd.Next(0, 3),

                    Index = !string.IsNullOrEmpty(groups[1].Value) ? int.Parse(groups[1].Value) : 0,
                    Version = v,
                    Info = "-"
                });
            }

            return _listAgent;
        }

        /// <summary>
        /// Builds tooltip text from the Windows service named after the installation folder with
        /// spaces removed, e.g. "DATUM Agent2" becomes "DATUMAgent2". When CheckService returns
        /// null, the fixed text "windows service not registered" is returned. Otherwise the result
        /// is the display name and the description joined by a newline.
        /// </summary>
        public async Task<string> GetTooltipForSingleAgent(string agentFolderInstallation)
        {
            string displayName = string.Empty;
            string description = string.Empty;

            DirectoryInfo inst = new DirectoryInfo(agentFolderInstallation);

            //DISPLAY NAME
            string servName = inst.Name.Replace(" ", "");
            ServiceControllerStatus? statusServ = WindowsServiceManager.CheckService(servName);// il nome del servizio è uguale a quello dell'istanza dell'Agent
            if (statusServ != null)
            {
                displayName = await WindowsServiceManager.GetDisplayName(servName);
                //DESCRIPTION
                description = await WindowsServiceManager.GetDescription(servName);
            }
            return (statusServ == null) ? "windows service not registered" : displayName + "\n" + description;
        }


        /// <summary>
        /// Publishes the info text for the agent at list position index to the UI through the
        /// EventAggregator; nothing is stored here.
        /// </summary>
        public void SendAgentInfo(string info, int index)
        {
            EventAggregator.EventAggregator.GetInstance().SendMessage(new ChangeInfoAgentMessage { Info = info, Index = index });
        }

        /// <summary>
        /// Returns the FileVersion resource of Agent.exe in the installation folder. It is null
        /// when the file has no version resource, and a missing file raises FileNotFoundException.
        /// </summary>
        public string GetAgentVersion(string pathInstallation)
        {
            FileVersionInfo myFileVersionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(pathInstallation, "Agent.exe"));
            return myFileVersionInfo.FileVersion;
        }

        /// <summary>
        /// Requests an access token by posting the credentials from _environments as JSON to
        /// ServerToken_UriPath, with no Authorization header. Only status 200 counts as success:
        /// the body is then deserialized to TokenResponseModel and its token is returned with true.
        /// Any other status returns false together with the text from PostURIAsync, which is empty
        /// for non-success codes. Any exception returns false with an empty string.
        /// </summary>
        public async Task<(bool succes, string response)> SendGetAccessTokenAsync()
        {
            (string, System.Net.HttpStatusCode) result = (string.Empty, System.Net.HttpStatusCode.OK);
            bool isOkRequest = true;

            try
            {
                // Crea informazioni richiesta ///////////////////////////////////////
                TokenRequestModel request = new TokenRequestModel
                {
                    Username = _environments.ServerToken_Username,
                    Password = _environments.ServerToken_Password,
                    ClientSecret = _environments.ServerToken_ClientSecret,
                    ClientName = _environments.ServerToken_ClientName,
                    ApiName = _environments.ServerToken_ApiName
                };
                string parametri = JsonConvert.SerializeObject(request);

                // Crea la stringa per il body della richiesta HTTP ///////////////////////////////////////
                StringContent content = new StringContent(parametri, System.Text.Encoding.UTF8, "application/json");

                // URL di target ///////////////////////////////////////
                string completeServerUriPath = _environments.ServerToken_UriPath;
                // new Uri throws UriFormatException for a malformed or relative setting, and the
                // catch below turns that into a failed result.
                Uri uri = new Uri(completeServerUriPath);

                //SEND REQUEST /////////////////////////////////////////////////////////////////////////
                string msg = "Send GetAccessToken Request";
                Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);

                result = await PostURIAsync(uri, content);

                // A 2xx code other than 200, such as 201, is still treated as a failure here,
                // although PostURIAsync did return its body.
                if (result.Item2 != System.Net.HttpStatusCode.OK)
                {
                    isOkRequest = false;
                    msg = "Response GetAccessToken Token not valid";
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
                else
                {
                    msg = "Response GetAccessToken Request: ok";
                    Log.Information(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Information);


                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponseModel>(result.Item1);
                    return (isOkRequest, tokenResponse.token);
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send GetAccessToken Request");
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            return (isOkRequest, result.Item1);
        }

        /// <summary>
        /// Posts content with a new HttpClient that is disposed after the call, adding a Bearer
        /// Authorization header only when token is non-empty. The body is read only for success
        /// codes; otherwise status, reason and body are logged and the returned string is empty.
        /// Exceptions thrown by PostAsync are not caught here and reach the caller.
        /// </summary>
        private async Task<(string, System.Net.HttpStatusCode)> PostURIAsync(Uri uri, HttpContent content, string token = null)
        {
            string response = string.Empty;
            HttpResponseMessage result;

            using (var client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);
                }

                result = await client.PostAsync(uri, content);

                if (result.IsSuccessStatusCode == true)
                {
                    response = await result.Content.ReadAsStringAsync();
                }
                else
                {
                    // The error body is read with .Result, which blocks this thread until the
                    // content has been read.
                    string msg = string.Format("statuscode={0} reason={1}({2})", (int)result.StatusCode, result.ReasonPhrase, result.Content.ReadAsStringAsync().Result);
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
            }

            return (response, result.StatusCode);
        }

        /// <summary>
        /// Registers the installation in a fixed order: a license status check with the token, the
        /// registration POST, the local writes, and finally a reread of the registration to fill
        /// the result. Any failed request returns a NodeRegistrationData with only IsSuccess =
        /// false, and none of the writes below run. On success, DirectoryWS, NodeName, DicomServer
        /// and DicomEndPoint go to node.conf, WebServerPort goes to service.conf, and NodeGuid,
        /// NodeName and the license go to the registration file.
        /// </summary>
        public async Task<NodeRegistrationData> StartRegistrationAsync(string token, string agentVersion, string pathInstallation, string nodeLicense, string partitaIva)
        {
            string pcName = string.Empty;
            string internalIp = string.Empty;
            string motherBoardSerialNumber = string.Empty;
            // Machine lookup failures are swallowed inside GetInfoMachine, which then fills
            // pcName and internalIp with fallback values.
            GetInfoMachine(ref pcName, ref internalIp, ref motherBoardSerialNumber);

            // The communication port is read from the installation's remoting file, not from the
            // server, and is sent with the registration request.
            int communicationPort = ConfigurationInfoManager.GetNodeRemotingFile(pathInstallation).Port;

            //CHECK NODELICENSE
            (bool, string) checkLicenseNodeResponse = await SendCheckNodeLicenseRequestAsync(token, nodeLicense);
            // The check body must be JSON with a boolean assignedToNode. Invalid JSON or a missing
            // or non-boolean value makes the parse or the cast throw, and since this method has no
            // catch the exception reaches the caller.
            if (checkLicenseNodeResponse.Item1) // check license nodeLicense request ok 
            {
                JObject checkResponse = JObject.Parse(checkLicenseNodeResponse.Item2);
                if ((bool)checkResponse["assignedToNode"]) // check node license: if already assigned
                {
                    string msg = string.Format(" Response Send Check NodeLicense Request:{0} NodeLicense already ASSIGNED!", nodeLicense);
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);

                    // Result
                    return new NodeRegistrationData
                    {
                        IsSuccess = false
                    };
                }
            }
            else
            {
                // Any failure of the license request, whether a network error or a status other
                // than 200, ends the registration here.
                string msg = string.Format(" Response Send Check NodeLicense Request:{0}\n!", checkLicenseNodeResponse.Item1.ToString());
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                // Result
                return new NodeRegistrationData
                {
                    IsSuccess = false
                };
            }
            //REGISTRATION
            (bool, string) registrationResponse = await SendRegistrationRequestAsync(nodeLicense, partitaIva, pcName, agentVersion, internalIp, communicationPort);
            // On a failed registration while a node name is stored, the stored node GUID is
            // queried on the server, and the outcome only affects the log.
            if (!registrationResponse.Item1) // CHECK registration license response 
            {
                //CHECK REGISTRATION
                string nodeName = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation).NodeName;
                if (!string.IsNullOrEmpty(nodeName))
                {
                    (bool, string) checkResponse = await SendCheckRegistrationRequestAsync(NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation).NodeGuid);
                }
                return
                  new NodeRegistrationData
                        {
                            IsSuccess = false
                        };
            }
            //READ registration response
            JObject response = JObject.Parse(registrationResponse.Item2);

            /// NodeConfigurationFileModel (node.conf)
            NodeConfigurationFileModel confModel = new NodeConfigurationFileModel();
            // Fields are read without checks, so a missing one throws out of this method, and any
            // file already written stays written. NodeGuid has already been validated by
            // SendRegistrationRequestAsync before this point.
            confModel.DirectoryWS = ((JValue)response["DirectoryWS"]).ToString();
            confModel.NodeName = ((JValue)response["NodeName"]).ToString();
            confModel.DicomServer = ((JValue)response["DicomServer"]).ToString();
            confModel.DicomEndPoint = ((JValue)response["DicomEndPoint"]).ToString();
            // node.conf is written before service.conf and before the registration file.
            ConfigurationInfoManager.UpdateNodeConfigurationFile(pathInstallation, confModel);

            /// NodeServiceFileModel (service.conf)
            NodeServiceFileModel servModel = new NodeServiceFileModel();
            // WebServerPort must be an integer JSON value; it is read again below for the returned
            // data.
            servModel.Port = (int)response["WebServerPort"];
            ConfigurationInfoManager.UpdateNodeServiceFile(pathInstallation, servModel);

            //Registration result write in nodeinforegistration.conf
            NodeInfoRegistrationManager.SaveNodeGuidName(pathInstallation, ((JValue)response["NodeGuid"]).ToString(), ((JValue)response["NodeName"]).ToString());
            NodeInfoRegistrationManager.SaveNodeLicense(pathInstallation, nodeLicense);         

            // This read must follow the saves. GetInfoRegistration reports the installation as
            // registered only when the stored NodeGuid is non-empty and differs from Guid.Empty,
            // and with a valid GUID it returns the node text and automatic registration off. It
            // also reassigns nodeLicense from the stored registration.
            GetInfoRegistration(pathInstallation, out string nodeGuid, out nodeLicense, out string pIva, out bool isEnabledAutomaticRegistration, out _, out string infoRegistration);

            return
                new NodeRegistrationData
                {
                    DirectoryAddress = ((JValue)response["DirectoryWS"]).ToString(),
                    NodeName = ((JValue)response["NodeName"]).ToString(),
                    CommunicationPort = communicationPort,
                    WebServerPort = (int)response["WebServerPort"],
                    IsSuccess = true,
                    NodeLicense = nodeLicense,
                    NodeGuid = nodeGuid,
                    PartitaIva = pIva,
                    IsEnabledAutomaticRegistration = isEnabledAutomaticRegistration,
                    InfoRegistration = infoRegistration
                };
        }

        /// <summary>
        /// Fills pcName and internalIp through ref parameters and also returns them in an
        /// InfoMachine. The IP comes from the first entry of the Ethernet list returned by
        /// InfoPCManager, or else from the first entry of the wireless 802.11 list. No exception
        /// leaves this method: ErrorMessage is set instead, and only values still empty are
        /// replaced by fallbacks.
        /// </summary>
        public InfoMachine GetInfoMachine(ref string pcName, ref string internalIp, ref string motherBoardSerialNumber)
        {
            InfoMachine infoMachine = new InfoMachine();
            try
            {
                pcName = JsonConvert.DeserializeObject<MachineInfoModel>(InfoPCManager.GetMachineInfo()).MachineName;
                List<NetworkInterfaceInfoModel> nICEthernet = JsonConvert.DeserializeObject<List<NetworkInterfaceInfoModel>>(InfoPCManager.GetNetworkInterfaceInfo_Up_Ethernet());
                List<NetworkInterfaceInfoModel> nICWireless80211 = JsonConvert.DeserializeObject<List<NetworkInterfaceInfoModel>>(InfoPCManager.GetNetworkInterfaceInfo_Up_Wireless80211());
                // With both lists empty, the thrown exception is caught just below, so the
                // missing-interface case goes through the same fallback path as any other error.
                if (nICEthernet.Count != 0)
                    internalIp= nICEthernet[0].IpAddress;
                else if (nICWireless80211.Count != 0)
                    internalIp = nICWireless80211[0].IpAddress;
                else
                    throw new Exception("No NetworkInterface Up (neither Ethernet nor Wireless80211");
                infoMachine.PcName = pcName;
                infoMachine.InternalIp = internalIp;
            }
            catch (Exception e)
            {
                infoMachine.ErrorMessage = ExceptionFormatter.LogException(e, "Unable get information from pc");
                if (string.IsNullOrEmpty(pcName))
                    infoMachine.PcName = pcName = "pc-generic";
                if (string.IsNullOrEmpty(internalIp))
                    infoMachine.InternalIp = internalIp = "0.0.0.0";
            }
            return infoMachine;
        }

        /// <summary>
        /// Sends a GET to ServerOpenBussinesUriPath plus /api/Administrative/NodeLicense/Status,
        /// with licenseCode in the query and the token as a Bearer header. It returns true and the
        /// body only for status 200. Other statuses return false with the text from GetURIAsync,
        /// and exceptions return false with an empty string.
        /// </summary>
        public async Task<(bool succes, string response)> SendCheckNodeLicenseRequestAsync(string token, string nodeLicense)
        {
            (string, System.Net.HttpStatusCode) result = (String.Empty, System.Net.HttpStatusCode.OK);
            bool isOkRequest = true;

            try {
                // URL di target ///////////////////////////////////////
                string completeServerUriPath = string.Format("{0}/api/Administrative/NodeLicense/Status?licenseCode={1}", _environments.ServerOpenBussinesUriPath, nodeLicense);
                // The license code is inserted into the query through string.Format without
                // escaping, exactly as passed in.
                Uri uri = new Uri(completeServerUriPath);

                //SEND REQUEST /////////////////////////////////////////////////////////////////////////
                string msg = string.Format("Send Check Registration Request", new object[] { });
                Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);
                result = await GetURIAsync(uri, token);
                if (result.Item2 != System.Net.HttpStatusCode.OK)
                {
                    isOkRequest = false;
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send CheckNodeLicense Request");
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            return (isOkRequest, result.Item1);
        }

        /// <summary>
        /// The GET counterpart of PostURIAsync: it uses the same per-call HttpClient and optional
        /// Bearer header, and for non-success codes it logs status, reason and body and returns an
        /// empty string. Exceptions from GetAsync reach the caller.
        /// </summary>
        public async Task<(string, System.Net.HttpStatusCode)> GetURIAsync(Uri uri, string token = null)
        {
            string response = string.Empty;
            HttpResponseMessage result;
            using (var client = new HttpClient())
            {
                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);
                }

                result = await client.GetAsync(uri);

                if (result.IsSuccessStatusCode == true)
                {
                    response = await result.Content.ReadAsStringAsync();
                }
                else
                {
                    string msg = string.Format("statuscode={0} reason={1}({2})", (int)result.StatusCode, result.ReasonPhrase, result.Content.ReadAsStringAsync().Result);
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
            }

            return (response, result.StatusCode);
        }

       
        /// <summary>
        /// Publishes a log entry stamped with local DateTime.Now to the UI only; it does not write
        /// to Serilog, so callers log separately.
        /// </summary>
        public void AddMessaggeToLogView(string msg, TypeMessage type)
        {
            EventAggregator.EventAggregator.GetInstance().SendMessage(new AddLogMessage { Type = type, Message = msg, Date = DateTime.Now });
        }

        /// <summary>
        /// Posts the six registration fields as JSON to ServerDirectoryRestUriPath plus
        /// /agent/register, with no Authorization header. On status 200 the body must hold a
        /// NodeGuid that Guid.Parse accepts; a missing or malformed value throws into the catch,
        /// which returns false with an empty string. A NodeGuid equal to Guid.Empty is logged as an
        /// error, but the method still returns true with the body.
        /// </summary>
        public async Task<(bool succes, string response)> SendRegistrationRequestAsync(string nodeLicense, string partitaIva, string pcName, string agentVersion, string internalIp, int communicationPort)
        {
            (string, System.Net.HttpStatusCode) result = (String.Empty, System.Net.HttpStatusCode.OK);
            bool isOkRequest = true;

            try
            {
                // communicationPort is stored as a JSON number and the other fields as JSON
                // strings; a null argument becomes JSON null.
                JObject jsonBody = new JObject();
                jsonBody["nodeLicense"] = nodeLicense;
                jsonBody["partitaIva"] = partitaIva;
                jsonBody["pcName"] = pcName;
                jsonBody["agentVersion"] = agentVersion;
                jsonBody["internalIp"] = internalIp;
                jsonBody["communicationPort"] = communicationPort;

                StringContent content = new StringContent(jsonBody.ToString(), System.Text.Encoding.UTF8, "application/json");

                // URL di target ///////////////////////////////////////
                string completeServerUriPath = string.Format("{0}/agent/register", _environments.ServerDirectoryRestUriPath);
                Uri uri = new Uri(completeServerUriPath);

                //SEND REQUEST /////////////////////////////////////////////////////////////////////////
                string msg = "Send Registration Request";
                Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);
                result = await PostURIAsync(uri, content);
                if (result.Item2 != System.Net.HttpStatusCode.OK)
                {
                    isOkRequest = false;
                }
                else
                {
                    JObject response = JObject.Parse(result.Item1);
                    // The cast and Parse run inside the try, so a non-JSON body or an absent
                    // NodeGuid ends in the catch rather than reaching the caller.
                    if (Guid.Parse(((JValue)response["NodeGuid"]).ToString()) == System.Guid.Empty)
                    {
                        msg = " Response Registration Request\nNodeGuid EMPTY!";
                        Log.Error(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Error);
                    }
                    else
                    {
                        msg = "Response Registration Request: ok";
                        Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send Registration Request");
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            return (isOkRequest, result.Item1);
        }

        /// <summary>
        /// Sends a GET with no token to ServerDirectoryRestUriPath plus /Agent/nodes/ followed by
        /// nodeGuid. Results follow the same rules as SendRegistrationRequestAsync, with NodeId in
        /// place of NodeGuid.
        /// </summary>
        public async Task<(bool succes, string response)> SendCheckRegistrationRequestAsync(string nodeGuid)
        {
            (string, System.Net.HttpStatusCode) result = (String.Empty, System.Net.HttpStatusCode.OK);
            bool isOkRequest = true;

            try
            {
                // URL di target ///////////////////////////////////////
                string completeServerUriPath = string.Format("{0}/Agent/nodes/{1}", _environments.ServerDirectoryRestUriPath, nodeGuid);
                // nodeGuid is placed into the path as given, so an empty value produces a URL that
                // ends at /nodes/.
                Uri uri = new Uri(completeServerUriPath);

                //SEND REQUEST /////////////////////////////////////////////////////////////////////////
                string msg = "Send Check Registration Request";
                Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);
                result = await GetURIAsync(uri);
                if (result.Item2 != System.Net.HttpStatusCode.OK)
                {
                    isOkRequest = false;
                }
                else
                {
                    JObject response = JObject.Parse(result.Item1);
                    if (Guid.Parse(((JValue)response["NodeId"]).ToString()) == System.Guid.Empty)
                    {
                        msg = " Response Check Registration Request\nNodeId EMPTY!";
                        Log.Error(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Error);
                    }
                    else
                    {
                        msg = "Response Check Registration Request: ok";
                        Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"Impossible Send Check Registration Request");
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                isOkRequest = false;
                result.Item1 = string.Empty;
            }

            return (isOkRequest, result.Item1);
        }

        /// <summary>
        /// Points at the same Agent.exe that GetAgentVersion reads, joined here with a literal
        /// backslash.
        /// </summary>
        public string GetServiceExecutablePath(string pathInstallation)
        {
            return $"{pathInstallation}\\Agent.exe";
        }

        /// <summary>
        /// Reads the registration and derives one of three states for the UI. Registered: automatic
        /// registration is off. Folders missing or failing CheckFolders: off as well. Ready to
        /// register: on, and this is the only state that sets isFolderConfigurateProperly to true.
        /// nodeGuid, nodeLicense and pIva are copied from the stored registration in every case.
        /// </summary>
        public void GetInfoRegistration(string pathInstallation, out string nodeGuid, out string nodeLicense, out string pIva,
            out bool isEnabledAutomaticRegistration, out bool isFolderConfigurateProperly, out string infoRegistration)
        {
            NodeInfoRegistrationModel node = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathInstallation);
            nodeGuid = node.NodeGuid;
            nodeLicense = node.NodeLicense;
            pIva = node.PartitaIva;
            isFolderConfigurateProperly = false;
            // Registered means NodeGuid is non-empty and not equal to the string form of
            // Guid.Empty, so a stored empty GUID falls through to the folder checks.
            if (node.NodeGuid != Guid.Empty.ToString() && !string.IsNullOrEmpty(node.NodeGuid))
            {
                string msg = $"Agent Registered on Datum Server\r\nNodeName={node.NodeName}\r\nNodeGuid={node.NodeGuid}";
                infoRegistration = msg;
                isEnabledAutomaticRegistration = false;
            }
            else
            {
                // With no input entries at all, CheckFolders is not called and the state is
                // reported as not configured.
                if (node.FoldersIn.Count == 0)
                {
                    infoRegistration = "Folders not configured properly - Impossible start automatic registration";
                    isEnabledAutomaticRegistration = false;
                }
                else
                {
                    // The stored entries are turned back into an AgentConfig, and the SDI standard
                    // folders into the setting names CheckFolders reads. Absent types become
                    // string.Empty. Because CheckFolders also tests existence on disk, deleting a
                    // configured folder changes the state reported here. Duplicate entries of a
                    // type make SingleOrDefault throw.
                    FolderCheckResult p = AgentRegisterService.CheckFolders(
                        new AgentConfig
                        {
                            FolderIn = node.FoldersIn.Where(x => x.Type == TypeFolder.In_Standard).SingleOrDefault()?.ClientFolder ?? string.Empty,
                            FolderOut1 = node.FoldersOut.Where(x => x.Type == TypeFolder.Out_Export).SingleOrDefault()?.ClientFolder ?? string.Empty,
                            FolderOut2 = node.FoldersOut.Where(x => x.Type == TypeFolder.Out_Notification).SingleOrDefault()?.ClientFolder ?? string.Empty,
                            FolderInNoSdi = node.FoldersIn.Where(x => x.Type == TypeFolder.In_NoSdi).SingleOrDefault()?.ClientFolder ?? string.Empty,
                            FolderInPassiveCassettoFiscale = node.FoldersIn.Where(x => x.Type == TypeFolder.In_PassiveCassettoFiscale).SingleOrDefault()?.ClientFolder ?? string.Empty,
                            FolderInOrdiniNSO = node.FoldersIn.Where(x => x.Type == TypeFolder.In_OrdiniNsoCassettoFiscale).SingleOrDefault()?.ClientFolder ?? string.Empty,
                            FolderInErpPack = node.FoldersIn.Where(x => x.Type == TypeFolder.In_ErpPack).SingleOrDefault()?.ClientFolder ?? string.Empty,
                            FolderInDocAnalogici = node.FoldersIn.Where(x => x.Type == TypeFolder.In_Analogici).SingleOrDefault()?.ClientFolder ?? string.Empty,
                        },
                        new NameValueCollection
                        {
                            {"StandardFolderInput01", node.FoldersIn.Where(x => x.Type == TypeFolder.In_Standard).SingleOrDefault()?.StandardFolder ?? string.Empty},
                            {"StandardFolderOutput01", node.FoldersOut.Where(x => x.Type == TypeFolder.Out_Export).SingleOrDefault()?.StandardFolder ?? string.Empty},
                            {"StandardFolderOutput02", node.FoldersOut.Where(x => x.Type == TypeFolder.Out_Notification).SingleOrDefault()?.StandardFolder ?? string.Empty},
                        }
                        );
                    if (p.IsSuccess)
                    {
                        infoRegistration = "You must register Agent - Click Apply to start automatic registration";
                        isEnabledAutomaticRegistration = true;
                        isFolderConfigurateProperly = true;
                    }
                    else
                    {
                        infoRegistration ="Folders not configured properly - Impossible start automatic registration";
                        isEnabledAutomaticRegistration = false;
                    }
                }
            }
        }

        /// <summary>
        /// Rejects a null, empty or whitespace-only nodeLicense, then trims nl in place and checks
        /// its characters through IsCorrectedNodeLicenseFormat. nl carries the trimmed value back
        /// to the caller. Each failure is logged and shown in the UI before false is returned.
        /// </summary>
        public bool CheckNodeLicense(string nodeLicense, ref string nl)
        {
            string msg = string.Empty;

            if (string.IsNullOrEmpty(nodeLicense) || string.IsNullOrWhiteSpace(nodeLicense))
            {
                msg = string.Format("NodeLicense \"{0}\" not correct!!", nodeLicense);
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);
                return false;
            }

            if(!IsCorrectedNodeLicenseFormat(ref nl))
            {
                msg = string.Format("NodeLicense \"{0}\" not correct. Please contact support", nodeLicense);
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Trims only leading and trailing spaces, then rejects the value if a tab, a space, or a
        /// character with code 16 or 19 remains anywhere. Example: " AB12 " becomes "AB12" and
        /// passes, "AB 12" fails on its inner space, and a leading tab is not trimmed and fails.
        /// </summary>
        private bool IsCorrectedNodeLicenseFormat(ref string nodeLicense)
        {
            char cTab = (char)9;
            char cStx = (char)16;
            char cDc3 = (char)19;
            char cWhiteSpace = (char)32;

            nodeLicense = nodeLicense.TrimStart(' ');
            nodeLicense = nodeLicense.TrimEnd(' ');

            return ( (nodeLicense.IndexOf(cTab) == -1) && (nodeLicense.IndexOf(cStx) == -1) && (nodeLicense.IndexOf(cDc3) == -1) && (nodeLicense.IndexOf(cWhiteSpace) == -1) );
        }

        /// <summary>
        /// Registers a Windows service through WindowsServiceManager. Only when that succeeds does
        /// it set the start type, optionally start the service, and push the display name and
        /// description to the UI row at index. The return value is the registration result alone;
        /// the later steps do not change it.
        /// </summary>
        public async Task<bool> RegisterService(string serviceName, string serviceDisplayName, string serviceDescription, string serviceExecutablePath, string selectedStartTypeService, int index, string accountName, string password)
        {
            bool ris = await WindowsServiceManager.RegisterService(serviceName, serviceExecutablePath, serviceDisplayName, serviceDescription, accountName, password);
            if (ris)
            {
                // The two-second delay runs before the start type is applied. The start-type
                // string is passed through unchanged, and only the exact text "Automatic" also
                // starts the service, with a value of 5000 passed to StartService.
                await Task.Delay(2000);
                await WindowsServiceManager.UpdateStartType(serviceName, selectedStartTypeService);
                string StatusService = GetStatusService(serviceName);
                if (selectedStartTypeService == "Automatic")
                    WindowsServiceManager.StartService(serviceName, 5000);
                SendAgentInfo(serviceDisplayName + "\n" + serviceDescription, index);
            }
            return ris;
        }

        /// <summary>
        /// Returns the service status as enum text such as "Running" or "Stopped". When
        /// CheckService returns null, the nullable's ToString gives an empty string.
        /// </summary>
        public string GetStatusService(string serviceName)
        {
            return WindowsServiceManager.CheckService(serviceName).ToString();
        }

        /// <summary>
        /// Requires both the root agent and the target installation to pass
        /// Duplicator.IsExistRootAgent, and throws otherwise. It then runs Duplicator.UpdateAgent
        /// and notifies the server with nodeGuid and agentVersion, whose outcome shows up only
        /// through the messages SendRefreshGroupForAgentAsync logs.
        /// </summary>
        public async Task UpdateAgent(string pathRootAgent, string pathAgent, string nodeGuid, string agentVersion)
        {
            if (!Duplicator.IsExistRootAgent(pathRootAgent))
                throw new Exception("Root Agent is Not present");
            if (!Duplicator.IsExistRootAgent(pathAgent))
                throw new Exception("Agent is Not present " + pathAgent);
            Duplicator.UpdateAgent(pathRootAgent, pathAgent);
            await this.SendRefreshGroupForAgentAsync(_environments.ServerDirectoryRestUriPath, nodeGuid, agentVersion);
        }

        /// <summary>
        /// The UI is told the state read back: Running, Stopped, or Unknown for any other.
        /// </summary>
        public async Task StartService(string serviceName, int Index)
        {
            // A value of 4000 is passed to StartService, and the status is read on a thread-pool
            // thread only after that call has returned.
            WindowsServiceManager.StartService(serviceName, 4000);
            string statusService = string.Empty;
            await Task.Run(() => {
               statusService = WindowsServiceManager.CheckService(serviceName).ToString();
            });
            SendAgentStatus(statusService == "Running" ? StatusAgent.Running : statusService == "Stopped" ? StatusAgent.Stopped : StatusAgent.Unknown, Index);

        }

        /// <summary>
        /// The status is sent as its int value together with the row index; the UI side maps it
        /// back.
        /// </summary>
        public void SendAgentStatus(StatusAgent status, int index)
        {
            EventAggregator.EventAggregator.GetInstance().SendMessage(new ChangeStatusAgentMessage { Status = (int)status, Index = index });
        }

        /// <summary>
        /// Sends nodeGuid and agentVersion as JSON to serverDirectoryRestUriPath plus
        /// /agent/refreshGroups, using a newly requested access token on every call. It returns
        /// true only for status 200. A failed token request, any other status or an exception each
        /// log an error and return false.
        /// </summary>
        public async Task<bool> SendRefreshGroupForAgentAsync(string serverDirectoryRestUriPath, string nodeGuid, string agentVersion)
        {
            //SEND REQUEST ///////////////////////////////////////
            (string, System.Net.HttpStatusCode) result;
            try
            { 
                JObject jsonBody = new JObject();
                jsonBody["nodeGuid"] = nodeGuid;
                jsonBody["agentVersion"] = agentVersion;

                StringContent content = new StringContent(jsonBody.ToString(), System.Text.Encoding.UTF8, "application/json");

                // URL
                string completeServerUriPath = string.Format("{0}/agent/refreshGroups", serverDirectoryRestUriPath);
                Uri uri = new Uri(completeServerUriPath);

                string msg = "Send Refresh Groups Request";
                Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);

                (bool, string) getTokenResult = await SendGetAccessTokenAsync();
                // The body and the URI are built before the token request, so a malformed base URI
                // fails before any token is requested.
                bool IsOk = getTokenResult.Item1;
                string Token = getTokenResult.Item2;


                if (!IsOk)
                {
                    msg = "Response Refresh Groups Request: ERROR";
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                    return false;
                }

                // The token goes out as a Bearer header through PostURIAsync; a null or empty
                // token would send the request without one.
                result = await PostURIAsync(uri, content, Token);

                if (result.Item2 != System.Net.HttpStatusCode.OK)
                {
                    msg = "Response Refresh Groups Request: ERROR";
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                    return false;
                }
                else
                {
                    msg = "Response Refresh Groups Request: ok";
                    Log.Information(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Information);
                    return true;
                }
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, $"ERROR Send Refresh Groups Request");
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);
                return false;
            }        
        }
    }

}
