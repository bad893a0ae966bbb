/*
 * Raises PropertyChanged for subclasses. When no argument is given, CallerMemberName supplies the
 * calling property's name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AgentManager.BLL.ViewModels
{
	public abstract class BaseViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged([CallerMemberName] string property = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
		}
	}
}
