/*
 * Holds one row of the agent list for data binding. Each setter stores its value and raises
 * PropertyChanged through BaseViewModel, even when the value is unchanged. Info also drives the
 * computed Loading and NotLoading flags.
 */
using SimpleTimer = System.Timers.Timer;
namespace AgentManager.BLL.ViewModels
{
	public class AgentListViewModel : BaseViewModel
	{
		#region Public Properties

		private string _header;
		private string _pathInstallation;
		private bool _isRoot;
		private StatusAgent _status;
		private int _index;
		private string _version;
		private string _info;

		public AgentListViewModel()
		{
			this._header = string.Empty;
			this._pathInstallation = string.Empty;
			this._isRoot = false;
			this._status = StatusAgent.NotCompleted;
			// -1 marks an agent with no index yet. Version and Info start as null.
			this._index = -1;
		}

		public string Header
		{
			get { return _header; }
			set
			{
				_header = value;
				OnPropertyChanged(nameof(Header));
			}
		}

		public string PathInstallation
		{
			get { return _pathInstallation; }
			set
			{
				_pathInstallation = value;
				OnPropertyChanged(nameof(PathInstallation));
			}
		}
		public bool IsRoot
		{
			get => _isRoot;
			set
			{
				_isRoot = value;
				OnPropertyChanged(nameof(IsRoot));
			}
		}
		public StatusAgent Status
		{
			get { return _status; }
			set
			{
				_status = value;
				OnPropertyChanged(nameof(Status));
			}
		}

		public int Index
		{
			get{ return _index; }
			set{
				_index = value;
				OnPropertyChanged(nameof(Index));
			}
		}

		public string Version
		{
			get { return _version; }
			set {
				_version = value;
				OnPropertyChanged(nameof(Version));
			}
		}

		public string Info
		{
			get { return _info; }
			set
			{
				_info = value;
				OnPropertyChanged(nameof(Info));
				// Loading and NotLoading have no setters, so their change notifications are raised
				// here. Setting Info to "-" makes Loading true and NotLoading false.
				OnPropertyChanged(nameof(Loading));
				OnPropertyChanged(nameof(NotLoading));
			}
		}

		//load properties
		public bool Loading => Info == "-";
		public bool NotLoading => !Loading;
		#endregion
	}
}
