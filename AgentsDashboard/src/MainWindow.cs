/*
 * Main window of a WPF dashboard that manages installed agents, one of which is marked as the
 * root. On construction it binds a MainViewModel, logs the start and the OS architecture, and
 * looks up the agent installation folder. If no folder is found, it shows
 * FirstInstallationNotFound and stops there. Otherwise it loads the agent list, shows
 * configuration tabs for the folder, selects the root agent and starts tooltip and registration
 * refreshes in the background. The buttons then create a new agent from the root, or bring one or
 * all agents to the root's version: running agents are stopped, updated from the root's install
 * path and started again, with a busy indicator shown while the work runs.
 */
using AgentManager.BLL;
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Tools;
using AgentManager.BLL.ViewModels;
using AgentsDashboard.UserControls;
using AgentsDashboard.ViewModels;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AgentsDashboard
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Fields
        /// <summary>
        /// Set by CheckFirstInstallation. An empty value means no installation was found. Otherwise
        /// it is the folder that RefreshListAgents reads and ConfigurationTabs uses as its root.
        /// </summary>
        string _agentFolderInstallation = string.Empty;
        /// <summary>
        /// Each RefreshListAgents call hooks _timer_Tick and starts a 5-second interval, and the
        /// tick stops the timer and unhooks the handler. So every refresh arms it for a single run.
        /// </summary>
        DispatcherTimer _timer = new DispatcherTimer();
        MainViewModel _vm;
        EventAggregator _eventAgg;
        /// <summary>
        /// Set by the single-agent update only when the user confirms updating an agent that is
        /// running. Read inside the background task to decide whether to restart it.
        /// </summary>
        private bool _isMustRestart = false;
        /// <summary>
        /// Keyed by agent Index. True means the agent was running and was stopped before its
        /// update, so update-all starts it again afterwards. Update-all clears it first.
        /// </summary>
        private Dictionary<int, bool> _areMustRestart = new Dictionary<int, bool>();
        #endregion

        #region Constructors
        public MainWindow()
        {
            // The XAML controls must exist before DataContext is set and before
            // InitializeDashboard fills LoggingArea and MainArea.
            InitializeComponent();
            _eventAgg = EventAggregator.GetInstance();
            _vm = new MainViewModel();
            this.DataContext = _vm;

            InitializeDashboard();
        }
        #endregion

        #region Methods
        void InitializeDashboard()
        {
            LoggingArea.Content = new Logger();

            string message = "*************************Start Agents DashBoard";
            Log.Information(message);
            _vm.AddMessaggeToLogView(message, TypeMessage.Information);
            if (InfoPCManager.IsSystem64Bit())
                message = " **** Operating System Architecture \"x64\"";
            else
                message = " **** Operating System Architecture \"x86\"";

            Log.Information(message);
            _vm.AddMessaggeToLogView(message, TypeMessage.Information);
            // When no installation folder is found, the placeholder view is shown and the method
            // returns. The list, the tabs and both background refreshes are then never started.
            var bl = CheckFirstInstallation();
            if (!bl)
            {
                MainArea.Content = new FirstInstallationNotFound();
                return;
            }
            RefreshListAgents();

            ConfigurationTabs configAgents = new ConfigurationTabs();
            // DirectoryInfo.FullName turns a relative folder into an absolute path against the
            // current directory before the tabs receive it.
            configAgents.SetRootPath(new DirectoryInfo(_agentFolderInstallation).FullName);
            this.MainArea.Content = configAgents;
            // Picks the first agent flagged as root, or null when the list has none.
            _vm.SelectedAgent = _vm.ListAgents.Where(a => a.IsRoot == true).FirstOrDefault();
            // StartNew with an async lambda returns a Task<Task> whose outer task ends at the
            // first await. Neither call is awaited, so the constructor returns at once, and
            // exceptions from these refreshes are not seen here.
            Task.Factory.StartNew(async () => await _vm.RefreshRootAgentRegistration());
            Task.Factory.StartNew(async () => await _vm.UpdateTooltipAgents(-1, null));
        }

        bool CheckFirstInstallation()
        {
            bool bl = false;
            _agentFolderInstallation = PackageLoader.LoadAgentFolderInstallation();
            if (!string.IsNullOrEmpty(_agentFolderInstallation))
            {
                bl = true;
            }
            return bl;
        }

        /// <summary>
        /// Does no work beyond disarming itself, which keeps later refreshes from stacking handlers
        /// on the timer.
        /// </summary>
        private void _timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
            _timer.Tick -= _timer_Tick;
        }
        #endregion

        #region Handlers
        private async void BtnAddAgent_Click(object sender, RoutedEventArgs e)
        {
            busyInd.IsBusy = true;

            // If no root agent exists, nothing is duplicated, but the 5-second wait still runs.
            // The await resumes on the UI thread, so RefreshListAgents and busyInd are touched
            // from the dispatcher.
            await Task.Run(() =>
            {
                var rootAgent = _vm.ListAgents.Where(a => a.IsRoot == true).FirstOrDefault();

                if (rootAgent != null)
                {
                    _vm.NewAgentDuplicator(rootAgent.PathInstallation);
                }
                // A fixed pause between creating the agent and reloading the list.
                Thread.Sleep(5000);
            });
            RefreshListAgents();

            await Task.Run(async () => await _vm.UpdateTooltipAgents(-1, null));

            busyInd.IsBusy = false;
        }

        private void BtnDeleteAgent_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("NOT IMPLEMENTED YET!", "TODO", MessageBoxButton.OK, MessageBoxImage.Information);
            _vm.AddMessaggeToLogView("NOT IMPLEMENTED YET!", TypeMessage.Warning);
        }
        /// <summary>
        /// Dispatches on the MenuItem Header text. A Header that is not a string becomes null and
        /// falls to default, and the cast throws if the sender is not a MenuItem.
        /// </summary>
        private void mnu_Click(object sender, RoutedEventArgs e)
        {
            var mnu = (MenuItem)sender;
            switch (mnu.Header as string)
            {
                case "Info":
                    string info = $"Agents Dashboard{Environment.NewLine}version {Assembly.GetExecutingAssembly().GetName().Version.ToString()}{Environment.NewLine} {Environment.NewLine}\u00A9 2021 DrariMex";
                    MessageBox.Show(info, "Agents Dashboard Version", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case "Exit":
                    Application.Current.Shutdown();
                    break;
                default:
                    break;
            }
        }
        private async void BtnUpdateAgent_Click(object sender, RoutedEventArgs e)
        {
            // Reset on every click, so a confirmation from an earlier update cannot cause a
            // restart now.
            _isMustRestart = false;
            // No selection (-1) and the first item, the root, are both taken as no node.
            if (this.lstbAgents.SelectedIndex <= 0)
            {
                _vm.AddMessaggeToLogView("No Node selected!", TypeMessage.Information);
                return;
            }
            var rootAgent = _vm.ListAgents.Where(a => a.IsRoot == true).FirstOrDefault();
            if (rootAgent == null)
            {
                Log.Warning("No root agent to update from!");
                _vm.AddMessaggeToLogView("No root agent to update from!", TypeMessage.Warning);
                return;
            }

            // Equal versions mean there is nothing to copy, so no confirmation is asked and no
            // service is touched.
            if (_vm.SelectedAgent.Version == rootAgent.Version)
            {
                MessageBox.Show("\"" + _vm.SelectedAgent.Header + "\" agent already updated", "Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Only a Running status gets the stop-and-restart prompt. Answering No there, or No in
            // the plain prompt, leaves without changes.
            if (IsRunning(_vm.SelectedAgent.Status))
            {
                string msg = "Are you sure you want to update \"" + _vm.SelectedAgent.Header + "\" Agent? \nThe windows service will be stopped, updated and then restarted";
                MessageBoxResult result = MessageBox.Show(msg, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                    _isMustRestart = true;
                else
                    return;
            }
            else
            {
                string msg = "Are you sure you want to update \"" + _vm.SelectedAgent.Header + "\" Agent?";
                MessageBoxResult result = MessageBox.Show(msg, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
                    return;
            }
            Log.Information("**** Start update of node \"" + _vm.SelectedAgent.Header + "\"");
            _vm.AddMessaggeToLogView("**** Start update of node \"" + _vm.SelectedAgent.Header + "\"", TypeMessage.Information);
            busyInd.IsBusy = true;

            // Task.Run unwraps an async lambda, so this await waits for the stop, the UpdateAgent
            // call and the restart, not just the first await inside.
            await Task.Run(async () =>
            {
                if (IsRunning(_vm.SelectedAgent.Status))
                {
                    _areMustRestart[_vm.SelectedAgent.Index] = true;
                    Log.Information("Agent \"" + _vm.SelectedAgent.Header + "\" stopping ....");
                    _vm.AddMessaggeToLogView("Agent \"" + _vm.SelectedAgent.Header + "\" stopping ....", TypeMessage.Information);
                    _vm.StopAgent(_vm.SelectedAgent.Header, _vm.SelectedAgent.Index);
                    // After the stop request, the method waits 3 seconds before the agent's files
                    // are updated.
                    Thread.Sleep(3000);
                }

                Log.Information("Agent \"" + _vm.SelectedAgent.Header + "\" updating ....");
                _vm.AddMessaggeToLogView("Agent \"" + _vm.SelectedAgent.Header + "\" updating ....", TypeMessage.Information);
                await _vm.UpdateAgent(rootAgent.PathInstallation, _vm.SelectedAgent.PathInstallation, _vm.RootVersion);
                // The restart follows the user's earlier answer, not the status re-read at the
                // stop step.
                if (_isMustRestart)
                {
                    Log.Information("Agent \"" + _vm.SelectedAgent.Header + "\" restarting ....");
                    _vm.AddMessaggeToLogView("Agent \"" + _vm.SelectedAgent.Header + "\" restarting ....", TypeMessage.Information);
                    _vm.StartAgent(_vm.SelectedAgent.Header, _vm.SelectedAgent.Index);
                }
            });

            RefreshListAgents();

            // The tooltip of the updated agent is refreshed first, then all tooltips through the
            // -1, null call used after every list change.
            await _vm.UpdateTooltipAgents(_vm.SelectedAgent.Index, _vm.SelectedAgent.PathInstallation);

            await Task.Run(async () => await _vm.UpdateTooltipAgents(-1, null));

            Log.Information("**** Finish update of node \"" + _vm.SelectedAgent.Header + "\"");
            _vm.AddMessaggeToLogView("**** Finish update of node \"" + _vm.SelectedAgent.Header + "\"", TypeMessage.Information);
            busyInd.IsBusy = false;
        }
        private async void BtnUpdateAllAgent_Click(object sender, RoutedEventArgs e)
        {
            // Restart flags from a previous run are dropped so only agents stopped in this run are
            // restarted.
            _areMustRestart.Clear();
            MessageBoxResult result = MessageBox.Show("Are you sure you want to update all Agents?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                Log.Information("**** Start update of all nodes");
                _vm.AddMessaggeToLogView("**** Start update of nodes", TypeMessage.Information);
                busyInd.IsBusy = true;
                var rootAgent = _vm.ListAgents.Where(a => a.IsRoot == true).FirstOrDefault();
                // Where is deferred, so rootAgent.Version is not read until the loops enumerate it
                // after the null check. Each of the three loops re-runs the filter on the current
                // list. Example: root v2 with A v1 running, B v2 and C v1 stopped gives A and C;
                // only A is flagged and restarted.
                var listToUpdate = _vm.ListAgents.Where(a => a.IsRoot == false && a.Version != rootAgent.Version);

                if (rootAgent != null)
                {
                    await Task.Run(async () =>
                    {
                    // Every agent is stopped before any file is copied, with a 1-second pause
                    // after each agent whether it was running or not.
                    foreach (var dest in listToUpdate)
                        {
                            _areMustRestart[dest.Index] = false;
                            _vm.SelectedAgent = dest;
                            if (IsRunning(dest.Status))
                            {
                                _areMustRestart[dest.Index] = true;
                                Log.Information("Agent \"" + dest.Header + "\" stopping ....");
                                _vm.AddMessaggeToLogView("Agent \"" + dest.Header + "\" stopping ....", TypeMessage.Information);
                                _vm.StopAgent(dest.Header, dest.Index);
                            }
                            Thread.Sleep(1000);
                        }

                        foreach (var dest in listToUpdate)
                        {
                            Log.Information("Agent \"" + dest.Header + "\" updating ....");
                            _vm.AddMessaggeToLogView("Agent \"" + dest.Header + "\" updating ....", TypeMessage.Information);
                            await _vm.UpdateAgent(rootAgent.PathInstallation, dest.PathInstallation, rootAgent.Version);
                        }

                    foreach (var dest in listToUpdate)
                        {
                            // ContainsKey guards against agents that match the filter now but got
                            // no flag in the stop pass.
                            if (_areMustRestart.ContainsKey(dest.Index) && _areMustRestart[dest.Index] == true)
                            {
                                _vm.SelectedAgent = dest;
                                Log.Information("Agent \"" + _vm.SelectedAgent.Header + "\" restarting ....");
                                _vm.AddMessaggeToLogView("Agent \"" + _vm.SelectedAgent.Header + "\" restarting ....", TypeMessage.Information);
                                _vm.StartAgent(dest.Header, dest.Index);
                            }
                        }
                    });

                    RefreshListAgents();
                    // The tooltip refresh is started and discarded, so the busy indicator turns
                    // off without waiting for it.
                    _ = Task.Run(async () => _vm.UpdateTooltipAgents(-1, null));
                }

                // Logged even when no root agent was found and nothing was updated.
                Log.Information("**** Finish update of all nodes");
                _vm.AddMessaggeToLogView("**** Finish update of all nodes", TypeMessage.Information);
                busyInd.IsBusy = false;
            }
        }
        void RefreshListAgents()
        {
            // Dispatcher.Invoke runs the reload and the timer setup synchronously on the UI
            // thread.
            this.Dispatcher.Invoke(() =>
            {
                _vm.RefreshListAgents(_agentFolderInstallation);
                _timer.Tick += _timer_Tick;
                _timer.Interval = new TimeSpan(0, 0, 5);
                _timer.Start();
            });
        }

        /// <summary>
        /// Only Running counts as running. Stopped and unknown states are neither stopped nor
        /// restarted by the updates.
        /// </summary>
        bool IsRunning(StatusAgent status)
        {
            switch (status)
            {
                case StatusAgent.NotCompleted:
                    return false;
                case StatusAgent.Stopped:
                    return false;
                case StatusAgent.Running:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// NotCompleted and Stopped count as stopped, and any other state does not.
        /// </summary>
        bool IsStopped(StatusAgent status)
        {
            switch (status)
            {
                case StatusAgent.NotCompleted:
                    return true;
                case StatusAgent.Stopped:
                    return true;
                case StatusAgent.Running:
                    return false;
                default:
                    return false;
            }
        }

        #endregion
    }
}
