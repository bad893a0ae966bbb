/*
 * Plain data holders for a machine name and for one network interface. Status, interface type, MAC
 * and address family are kept as strings rather than enums, so callers format and parse them.
 */
namespace AgentManager.BLL.Models.Info
{
    public class MachineInfoModel
    {
        public string MachineName { get; set; }
    }


    public class NetworkInterfaceInfoModel
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string OperationalStatus { get; set; }
        public string NetworkInterfaceType { get; set; }
        public string PhysicalAddress { get; set; }
        public string IpAddress { get; set; }
        public string IpAddressFamily { get; set; }
    }
}
