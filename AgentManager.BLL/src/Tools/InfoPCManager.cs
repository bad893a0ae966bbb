/*
 * Gathers facts about the local machine: operating system bitness, the path of sc.exe, the machine
 * name and the network interfaces. Machine and network data are returned as indented JSON built
 * from the Info models. The two filtered network methods call GetNetworkInterfaceInfo, parse its
 * JSON back into models, and serialize only the interfaces that match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using AgentManager.BLL.Models.Info;
using System.Net.NetworkInformation;
using System.Management;

namespace AgentManager.BLL.Tools
{
    public static class InfoPCManager
    {
        /// <summary>
        /// get indicazione architettura pc
        /// </summary>
        /// <returns>pc x64 true, in caso contrario false</returns>
        public static bool IsSystem64Bit()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// get del path dove si trova il comando sc.exe per l'installazione del servizio di base
        /// </summary>
        /// <returns>stringa contente il path dove è installato il sc.exe</returns>
        public static string GetSCCommandPath()
        {
            string path = string.Empty;

            // On a 64-bit system the SysWOW64 path is returned without checking that the file
            // exists. On 32-bit, System32 is tried before System, and when neither exists an
            // exception is thrown.
            if (IsSystem64Bit()) //x64
                path = @"C:\Windows\SysWOW64\sc.exe";
            else //x86
            {
                if (File.Exists(@"C:\Windows\System32\sc.exe"))
                {
                    path = @"C:\Windows\System32\sc.exe";
                }
                else if (File.Exists(@"C:\Windows\System\sc.exe"))
                {
                    path = @"C:\Windows\System\sc.exe";
                }
            }

            if (!String.IsNullOrEmpty(path))
                return path;
            else
                throw new Exception("SC.exe command NotFound");
        }
        /// <summary>
        /// get delle informazioni generali della macchina
        /// </summary>
        /// <returns>stringa formattata json delle informazioni ricavate dalla macchina</returns>
        public static string GetMachineInfo()
        {
            // Only MachineName is set here before serialization.
            MachineInfoModel machineInfo = new MachineInfoModel
            {
                MachineName = Environment.MachineName,
            };

            return JsonConvert.SerializeObject(machineInfo, Formatting.Indented);
        }

        #region GetNetworkInterfaceInfo (Interfacce di rete)

        public static string GetNetworkInterfaceInfo()
        {
            List<NetworkInterfaceInfoModel> niModels = new List<NetworkInterfaceInfoModel>();

            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface item in nics)
            {
                NetworkInterfaceInfoModel niModel = new NetworkInterfaceInfoModel();

                // INFO
                niModel.Description = item.Description;
                niModel.Name = item.Name;
                niModel.Id = item.Id;
                niModel.OperationalStatus = item.OperationalStatus.ToString();
                niModel.NetworkInterfaceType = item.NetworkInterfaceType.ToString();
                // PhysicalAddress.ToString gives the hardware address as hex digits with no
                // separators.
                niModel.PhysicalAddress = item.GetPhysicalAddress().ToString();

                // Each unicast address overwrites the previous one. An interface with several
                // addresses therefore reports only the last one listed, together with its family,
                // and an interface with none leaves both fields unset.
                foreach (UnicastIPAddressInformation addressInfoItem in item.GetIPProperties().UnicastAddresses)
                {
                    niModel.IpAddress = addressInfoItem.Address.ToString();
                    niModel.IpAddressFamily = addressInfoItem.Address.AddressFamily.ToString();
                }

                niModels.Add(niModel);
            }

            return JsonConvert.SerializeObject(niModels, Formatting.Indented);
        }

        public static string GetNetworkInterfaceInfo_Up_Ethernet()
        {
            var networkInterfaceInfoModelList = JsonConvert.DeserializeObject<List<NetworkInterfaceInfoModel>>(GetNetworkInterfaceInfo());
            // The enum values were stored with ToString, so the filter compares against the enum
            // names. An Ethernet adapter that is Up is kept, while one that is Down is dropped.
            return JsonConvert.SerializeObject(networkInterfaceInfoModelList.Where(nii => nii.OperationalStatus == "Up" && nii.NetworkInterfaceType == "Ethernet"), Formatting.Indented);
        }

        public static string GetNetworkInterfaceInfo_Up_Wireless80211()
        {
            var networkInterfaceInfoModelList = JsonConvert.DeserializeObject<List<NetworkInterfaceInfoModel>>(GetNetworkInterfaceInfo());
            return JsonConvert.SerializeObject(networkInterfaceInfoModelList.Where(nii => nii.OperationalStatus == "Up" && nii.NetworkInterfaceType == "Wireless80211"), Formatting.Indented);
        }

        #endregion

    }
}
