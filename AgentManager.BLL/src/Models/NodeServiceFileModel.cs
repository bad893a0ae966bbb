/*
 * Port and service account of a node's service file. The strings start empty rather than null.
 */
namespace AgentManager.BLL.Models
{
    public class NodeServiceFileModel
    {
        public NodeServiceFileModel()
        {
            Port = 0;
            AccountName = "";
            Password = "";
        }
        public int Port { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }
    }
}
