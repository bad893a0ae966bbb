using AgentsDashboard.ViewModels;
using System.Windows.Controls;

namespace AgentsDashboard.UserControls
{
    /// <summary>
    /// Interaction logic for Logger.xaml
    /// </summary>
    public partial class Logger : UserControl
    {
        #region Constructors
        public Logger()
        {
            InitializeComponent();
            DataContext = new LoggerViewModel();
        }
        #endregion

        #region Handlers
        /// <summary>
        /// Keeps the newest message in view.
        /// </summary>
        private void TxtLog_TextChanged(object sender, TextChangedEventArgs e)
        {
            ((TextBox)sender).ScrollToEnd();
        }
        #endregion
    }
}
