/*
 * Backs the main agent list. RefreshListAgents fills ListAgents from AgentRegisterService, then
 * enables the update button when versions differ and shows the node area when there are several
 * agents. Selection, start and stop requests go out as messages on the shared EventAggregator.
 * Status and info changes come back through handlers registered in the constructor and are matched
 * to agents by Index. Registration, tooltip, update and logging work is passed to
 * AgentRegisterService.
 */
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using AgentManager.BLL.ViewModels;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace AgentsDashboard.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        #region EventAggregator

        private EventAggregator _eventAgg;

        #endregion

        #region BindingProperties

        /// <summary>
        /// Stays null until RefreshListAgents first runs. Every member that reads it, except
        /// ChangeStatusHandler, expects it to be filled already.
        /// </summary>
        ObservableCollection<AgentListViewModel> _listAgents;

        public ObservableCollection<AgentListViewModel> ListAgents
        {
            get { return _listAgents; }
            set
            {
                _listAgents = value;
                OnPropertyChanged("ListAgents");
            }
        }

        bool _isEnabledUpdateAgent;

        public bool IsEnabledUpdateAgent
        {
            get { return _isEnabledUpdateAgent; }
            set
            {
                _isEnabledUpdateAgent = value;
                OnPropertyChanged("IsEnabledUpdateAgent");
            }
        }

        string _isEnabledUpdateAgentTooltip;
        public string IsEnabledUpdateAgentTooltip
        {
            get { return _isEnabledUpdateAgentTooltip; }
            set
            {
                _isEnabledUpdateAgentTooltip = value;
                OnPropertyChanged("IsEnabledUpdateAgentTooltip");
            }
        }

        AgentListViewModel _selectedAgent;
        public AgentListViewModel SelectedAgent
        {
            get { return _selectedAgent; }
            set
            {
                // A null value is ignored, so the previous agent stays selected and no AgentInfo
                // message is sent.
                if(value == null) return;

                _selectedAgent = value;
                OnPropertyChanged("SelectedAgent");

                // Every non-null set, including choosing the same agent again, broadcasts that
                // agent's header, installation path and index.
                _eventAgg.SendMessage(new AgentInfo()
                {
                    Header = _selectedAgent.Header,
                    PathInstallation = _selectedAgent.PathInstallation,
                    Index = _selectedAgent.Index
                });
            }
        }

        public string RootVersion
        {
            // Returns the version of the first agent in the list. ElementAt throws when the list
            // is empty.
            get { return ListAgents.ElementAt(0).Version; }
        }

        readonly AgentRegisterService agentRegisterService;

        public async Task RefreshRootAgentRegistration()
        {
            // Single throws unless exactly one agent has IsRoot set, whether there are none or
            // several.
            AgentListViewModel rootAgent = ListAgents.Single(x => x.IsRoot == true);

            // Of the out values, only nodeGuid and isEnabledAutomaticRegistration are used below.
            agentRegisterService.GetInfoRegistration(rootAgent.PathInstallation, out string nodeGuid, out string nodeLicense, 
                out string pIva, out bool isEnabledAutomaticRegistration, out bool isFolderConfigurateProperly, out string infoRegistration);

            // A refresh is sent only when automatic registration is off. Otherwise the method just
            // logs that it skipped the refresh.
            if (!isEnabledAutomaticRegistration)
            {
                AddMessaggeToLogView("Refreshing root agent registration...", TypeMessage.Information);

                // Sends the root's nodeGuid and version and waits for the service call to finish.
                await agentRegisterService.SendRefreshGroupForAgentAsync(_environments.ServerDirectoryRestUriPath, nodeGuid, rootAgent.Version);
            }
            else
            {
                AddMessaggeToLogView("Skip refreshing root agent registration...", TypeMessage.Information);
            }
        }

        public Visibility UpdateNodeVisibility
        {
            get { return _updateNodeVisibility; }
            set
            {
                _updateNodeVisibility = value;
                OnPropertyChanged("UpdateNodeVisibility");
            }
        }
        /// <summary>
        /// Starts collapsed. In this class only RefreshListAgents changes it, and only to Visible,
        /// so a later refresh with one agent leaves it visible.
        /// </summary>
        Visibility _updateNodeVisibility = Visibility.Collapsed;

        #endregion

        public MainViewModel()
        {
            agentRegisterService = new AgentRegisterService();
            _eventAgg = EventAggregator.GetInstance();
            _eventAgg.RegisterHandler<ChangeInfoAgentMessage>(ChangeInfoHandler);
            _eventAgg.RegisterHandler<ChangeStatusAgentMessage>(ChangeStatusHandler);
        }
        #region EventAggregator

        private void ChangeStatusHandler(ChangeStatusAgentMessage message)
        {
            if (ListAgents != null)
            {
                var changedAgent = ListAgents.Where(ag => ag.Index == message.Index).FirstOrDefault();

                if (changedAgent != null)
                    changedAgent.Status = (StatusAgent)message.Status;
            }
        }

        private void ChangeInfoHandler(ChangeInfoAgentMessage message)
        {
            // ListAgents must already be filled here. FirstOrDefault picks the first agent with
            // this Index, and an unknown Index is ignored.
            var changedAgent = ListAgents.Where(ag => ag.Index == message.Index).FirstOrDefault();
            if (changedAgent != null)
                changedAgent.Info = message.Info;
        }
        #endregion
        #region CommandMethod

        /// <summary>
        /// Reads _selectedAgent directly, so an agent must have been selected first, because the
        /// field starts out null.
        /// </summary>
        public void StartCurrentAgent()
        {
            _eventAgg.SendMessage(new StartAgentMessage()
            {
                Header = _selectedAgent.Header,
                Index = _selectedAgent.Index
            });
        }

        public void StopCurrentAgent()
        {
            _eventAgg.SendMessage(new StopAgentMessage()
            {
                Header = _selectedAgent.Header,
                Index = _selectedAgent.Index
            });
        }

        #endregion

        internal void NewAgentDuplicator(string pathInstallation)
        {
            agentRegisterService.NewAgentDuplicator(pathInstallation);
        }

        /// <summary>
        /// Starts or stops an agent by an explicit header and index, without touching the current
        /// selection.
        /// </summary>
        public void StartAgent(string header, int index)
        {
            _eventAgg.SendMessage(new StartAgentMessage()
            {
                Header = header,
                Index = index
            });
        }
        public void StopAgent(string header, int index)
        {
            _eventAgg.SendMessage(new StopAgentMessage()
            {
                Header = header,
                Index = index
            });
        }

        internal void RefreshListAgents(string agentFolderInstallation)
        {
            // The existing collection is cleared and refilled rather than replaced, so bindings to
            // that same instance receive Clear and Add notifications. A new collection is assigned
            // only on the first call.
            if (ListAgents == null)
                ListAgents = new ObservableCollection<AgentListViewModel>();
            else
                ListAgents.Clear();

            List<AgentListViewModel> listAgents = agentRegisterService.RefreshListAgents(agentFolderInstallation);

            foreach (AgentListViewModel ag in listAgents)
                ListAgents.Add(ag);

            // For example, two agents make the node area visible. With one agent the current
            // visibility is left unchanged.
            if (ListAgents.Count > 1)
                UpdateNodeVisibility = Visibility.Visible;

            ChangeStatusToButtonUpdateAgent();
        }

        private void ChangeStatusToButtonUpdateAgent()
        {
            // Groups the agents by version. Versions 1.0, 1.0 and 1.1 form two groups and enable
            // the button, while matching versions or an empty list give at most one group and
            // disable it.
            IsEnabledUpdateAgent = ListAgents.GroupBy(x => x.Version).Count() > 1;
        }


        /// <summary>
        /// Aggiornamento della info riguardanti gli agenti
        /// </summary>
        /// <param name="index">Index del agente</param>
        /// <param name="pathInstallation">Path del agente</param>
        public async Task UpdateTooltipAgents(int index = -1, string pathInstallation = null)
        {
            // Calling with both defaults updates every agent. If either argument is given, only
            // that one path and index are used, even if the other is still at its default.
            if (index == -1 && string.IsNullOrEmpty(pathInstallation))
            {
                // ToList iterates a snapshot, so a RefreshListAgents call during the awaits cannot
                // change the collection being enumerated. Agents are handled one at a time, in
                // order.
                foreach (AgentListViewModel agent in ListAgents.ToList())
                {
                    string tooltipAgent = await agentRegisterService.GetTooltipForSingleAgent(agent.PathInstallation);
                    agentRegisterService.SendAgentInfo(tooltipAgent, agent.Index);
                }
            }
            else
            {
                string tooltipAgent = await agentRegisterService.GetTooltipForSingleAgent(pathInstallation);
                agentRegisterService.SendAgentInfo(tooltipAgent, index);
            }
        }

        /// <summary>
        /// Aggiorna la versione di uno specifico agente.
        /// </summary>
        /// <param name="pathAgent">Percorso dell'agente da aggiornare</param>
        /// <param name="version">Versione dell'agente</param>
        public async Task UpdateAgent(string pathRootAgent, string pathAgent, string version)
        {
            // The node GUID is read from the target agent's own folder before the update runs.
            string nodeGuid = NodeInfoRegistrationManager.LoadNodeInfoRegistration(pathAgent).NodeGuid;

            await agentRegisterService.UpdateAgent(pathRootAgent, pathAgent, nodeGuid, version);
        }

         public void AddMessaggeToLogView(string msg, TypeMessage type)
         {
            // Logging is passed to the service rather than written into this view model.
            agentRegisterService.AddMessaggeToLogView(msg, type);
         }

    }
}
