/*
 * Data for a node's registration: directory address, ports, license, GUID and flags. There is no
 * constructor, so strings start null, ints 0 and bools false.
 */
namespace AgentManager.BLL.Models
{
    public class NodeRegistrationData
    {
        public string DirectoryAddress { get; set; }
        public string NodeName { get; set; }
        public int CommunicationPort { get; set; }
        public int WebServerPort { get; set; }
        public bool IsSuccess { get; set; }
        public string NodeLicense { get; set; }
        public string NodeGuid { get; set; }
        public string PartitaIva { get; set; }
        public bool IsEnabledAutomaticRegistration { get; set; }
        public string InfoRegistration { get; set; }
    }
}
