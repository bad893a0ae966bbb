/*
 * Settings for a node's configuration file. The constructor sets every string to empty, so none is
 * null unless it is assigned null later.
 */
using System;

namespace AgentManager.BLL.Models
{
    public class NodeConfigurationFileModel
    {
        public NodeConfigurationFileModel()
        {
            DirectoryWS=string.Empty;
            NodeName = string.Empty;
            DicomServer = string.Empty;
            DicomEndPoint = string.Empty;

            // Int32.MinValue is what remains when the day-count override is never assigned, and it
            // is a value no real day count takes.
            DeleteOldFilesAction_Override_OlderThan_InDays = Int32.MinValue;

        }
        public string DirectoryWS { get; set; }
        public string NodeName { get; set; }
        public string DicomServer { get; set; }
        public string DicomEndPoint { get; set; }

        public int DeleteOldFilesAction_Override_OlderThan_InDays { get; set; }
    }
}
