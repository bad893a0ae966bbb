/*
 * Machine name and internal IP, with an error text field.
 */
namespace AgentManager.BLL.Models.Info
{
    public class InfoMachine
    {
        public string PcName { get; set; }
        public string InternalIp { get; set; }
        public string ErrorMessage { get; set; }
    }
}
