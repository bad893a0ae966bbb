/*
 * Code-behind for the configuration tabs: it makes one ConfiguratorTabsViewModel its DataContext
 * and hands each button click to a method of that view model, awaiting those that return a task.
 * The awaiting handlers are async void, so an exception from an awaited task is raised on the UI
 * dispatcher instead of being returned to a caller.
 */
using AgentsDashboard.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace AgentsDashboard.UserControls
{
    /// <summary>
    /// Interaction logic for ConfigurationTabs.xaml
    /// </summary>
    public partial class ConfigurationTabs : UserControl
    {
        #region Fields
        /// <summary>
        /// The same view model serves both the XAML bindings and the click handlers, so state the
        /// handlers change is what the view shows.
        /// </summary>
        private readonly ConfiguratorTabsViewModel _vm;
        #endregion

        #region Constructors
        public ConfigurationTabs()
        {
            InitializeComponent();
            _vm = new ConfiguratorTabsViewModel();
            DataContext = _vm;
        }
        #endregion

        #region Methods
        /// <summary>
        /// The agent folder is passed straight to the view model, unchecked here.
        /// </summary>
        public void SetRootPath(string rootPath)
        {
            _vm.SetRootPath(rootPath);
        }
        #endregion

        #region Handlers
        private void BtnCheckFolders_Click(object sender, RoutedEventArgs e)
        {
            _vm.CheckFolders();
        }

        /// <summary>
        /// The registration state and the buttons follow the saved folders.
        /// </summary>
        private async void BtnSaveFolders_Click(object sender, RoutedEventArgs e)
        {
            // The save is awaited first, so the registration state and the button states are read
            // only after the folders have been written.
            await _vm.SaveInOutFolders();
            _vm.UpdateInfoRegistration();
            _vm.UpdateButtonsStatus();
        }

        private void BtnSaveBackupKeepingTime_Click(object sender, RoutedEventArgs e)
        {
            _vm.SaveBackupKeepingTime();
        }

        private void BtnGenerateFolderTree_Click(object sender, RoutedEventArgs e)
        {
            _vm.GenerateFolderTree();
        }

        private void BtnSavePartitaIva_Click(object sender, RoutedEventArgs e)
        {
            _vm.SavePartitaIva();
        }

        private async void BtnApplyRegistration_Click(object sender, RoutedEventArgs e)
        {
            await _vm.StartAutomaticRegistration();
        }

        private async void BtnRegisterService_Click(object sender, RoutedEventArgs e)
        {
            await _vm.RegisterService();
        }

        private async void BtnUnRegisterService_Click(object sender, RoutedEventArgs e)
        {
            await _vm.UnRegisterService();
        }

        private async void BtnStartService_Click(object sender, RoutedEventArgs e)
        {
            await _vm.StartService();
        }

        private async void BtnStopService_Click(object sender, RoutedEventArgs e)
        {
            await _vm.StopService();
        }

        /// <summary>
        /// Pause, continue, refresh and the acceptance test are called without await, unlike
        /// register, start and stop.
        /// </summary>
        private void BtnPauseService_Click(object sender, RoutedEventArgs e)
        {
            _vm.PauseService();
        }

        private void BtnContinueService_Click(object sender, RoutedEventArgs e)
        {
            _vm.ContinueService();
        }

        private void BtnRefreshService_Click(object sender, RoutedEventArgs e)
        {
            _vm.RefreshService();
        }

        private void BtnStartCollaudo_Click(object sender, RoutedEventArgs e)
        {
            _vm.StartCollaudo();
        }
        #endregion
    }
}
