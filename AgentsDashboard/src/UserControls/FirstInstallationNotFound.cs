/*
 * Code-behind for a view with no behaviour of its own: its constructor only loads the XAML
 * content.
 */
using System.Windows.Controls;

namespace AgentsDashboard.UserControls
{
    /// <summary>
    /// Interaction logic for FirstInstallationNotFound.xaml
    /// </summary>
    public partial class FirstInstallationNotFound : UserControl
    {
        #region Constructors
        public FirstInstallationNotFound()
        {
            InitializeComponent();
        }
        #endregion
    }
}
