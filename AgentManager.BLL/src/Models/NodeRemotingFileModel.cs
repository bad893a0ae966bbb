/*
 * Port of a node's remoting file. The explicit 0 matches int's default.
 */
namespace AgentManager.BLL.Models
{
    public class NodeRemotingFileModel
    {
        public NodeRemotingFileModel()
        {
            Port = 0;
        }
        public int Port { get; set; }
    }
}
