/*
 * Agent states with fixed numeric values, where Unknown is -1.
 */
namespace AgentManager.BLL.ViewModels
{
    public enum StatusAgent
    {
        Unknown = -1,
        NotCompleted = 0,
        Stopped = 1,
        Running = 2
    }
}
