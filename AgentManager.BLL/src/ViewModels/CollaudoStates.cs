namespace AgentManager.BLL.ViewModels
{
    /// <summary>
    /// State of one agent's acceptance test (collaudo).
    /// </summary>
    public enum CollaudoStates
    {
        Waiting,
        Running,
        OK,
        Error
    }
}
