/*
 * Enums for a service's startup mode and a log message's severity.
 */
namespace AgentManager.BLL.EventAggregator
{
    public enum ServiceStartupType
    {
        Automatic,
        Manual
    }

    public enum TypeMessage
    {
        Information,
        Warning,
        Error
    }
}
