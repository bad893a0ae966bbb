/*
 * Message classes passed between components, one class per event type. Log entries carry a
 * severity, text and timestamp. The agent messages carry an int Index plus a header, info text,
 * installation path or an int status. Every member is a settable property, and there are no
 * constructors, so unset strings are null and unset ints are 0.
 */
using System;

namespace AgentManager.BLL.EventAggregator
{
    public class AddLogMessage
    {
        public TypeMessage Type { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }
    }
    public class ChangeInfoAgentMessage
    {
        public string Info { get; set; }
        public int Index { get; set; }
    }
    public class AgentInfo
    {
        public string Header { get; set; }
        public string PathInstallation { get; set; }
        public int Index { get; set; }
    }
    public class ChangeStatusAgentMessage
    {
        public int Status { get; set; }
        public int Index { get; set; }
    }
    public class StartAgentMessage
    {
        public string Header { get; set; }
        public int Index { get; set; }
    }
    public class StopAgentMessage
    {
        public string Header { get; set; }
        public int Index { get; set; }
    }
}
