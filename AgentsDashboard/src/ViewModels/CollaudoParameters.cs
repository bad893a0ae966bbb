/*
 * Holds an acceptance-test run's start time, its CollaudoStates value and an output folder path as
 * plain settable properties.
 */
using System;
using AgentManager.BLL.ViewModels;

namespace AgentsDashboard.ViewModels
{
    internal class CollaudoParameters
    {
        public DateTime StartTime { get; set; }    
        public CollaudoStates Status { get; set; }    
        public string PathFolderOut02Client { get; set; }    
    }
}
