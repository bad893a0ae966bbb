/*
 * Registration data for a node, with the inbound and outbound folder mappings it links.
 */
using System;
using System.Collections.Generic;

namespace AgentManager.BLL.Models
{
    public class NodeInfoRegistrationModel
    {
        /// <summary>
        /// Every string except NodeLicense starts non-null, and NodeLicense stays null. Both folder
        /// lists start empty, so callers can add to them without a null check.
        /// </summary>
        public NodeInfoRegistrationModel()
        {
            FileName = string.Empty;
            // Guid.Empty.ToString() gives the all-zero GUID text
            // "00000000-0000-0000-0000-000000000000".
            NodeGuid = Guid.Empty.ToString();
            NodeName = string.Empty;
            FoldersIn = new List<LinkedFolders>();
            FoldersOut = new List<LinkedFolders>();

            PartitaIva = "0";
        }
        public string FileName { get; set; }
        public string PartitaIva { get; set; }
        public List<LinkedFolders> FoldersIn { get; set; }
        public List<LinkedFolders> FoldersOut { get; set; }
        public string NodeGuid { get; set; }
        public string NodeName { get; set; }
        public string NodeLicense { get; set; }
    }

    /// <summary>
    /// Uses public fields rather than properties, and Newtonsoft.Json serializes public fields by
    /// default. A new instance has Type 0, which is In_Standard.
    /// </summary>
    public class LinkedFolders
    {
        public TypeFolder Type;
        public string ClientFolder;
        public string StandardFolder;
    }
}
