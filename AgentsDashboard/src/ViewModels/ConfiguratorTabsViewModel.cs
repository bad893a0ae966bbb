/*
 * WPF view model behind the per-agent configuration tabs. When the event aggregator announces a
 * selected AgentInfo, it loads that agent's folder settings, node registration data, configuration
 * files and Windows service state from the installation path and exposes them as bindable
 * properties. Every assignment to StatusService recomputes which buttons are enabled, so the
 * selection handler loads folders and registration data before it reads the service status. A
 * five-second timer, started by SetRootPath, scans the sibling agent folders and reports each
 * one's status through AgentRegisterService. Node unregistration calls a REST API with a cached
 * bearer token. The collaudo test writes a sample invoice into the input folder, then polls the
 * second output folder every ten seconds for the matching report while a one-second timer counts
 * down thirty minutes.
 */
using AgentManager.BLL;
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.Models;
using AgentManager.BLL.Models.Info;
using AgentManager.BLL.Services;
using AgentManager.BLL.Tools;
using AgentManager.BLL.ViewModels;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml;

namespace AgentsDashboard.ViewModels
{
    /// <summary>
    /// One instance serves every agent: selecting another agent overwrites the same properties.
    /// Per-agent collaudo state lives in a dictionary keyed by Header, so a running test keeps its
    /// start time and folder when the user switches agents.
    /// </summary>
    public class ConfiguratorTabsViewModel : BaseViewModel
    {
        #region commands

        /// <summary>
        /// Bound command. It unregisters the agent from the node through
        /// StartAutomaticUNRegistration.
        /// </summary>
        public ICommand ApplyAutomaticUNRegistration { get; private set; }

        #endregion commands

        #region binded class members

        private string _header;
        /// <summary>
        /// Header is the selected agent's display name. With spaces removed it becomes both the
        /// Windows service name and part of the collaudo file name, and unchanged it is the key of
        /// the collaudo dictionary.
        /// </summary>
        public string Header
        {
            get { return _header; }
            set
            {
                _header = value;
                OnPropertyChanged(nameof(Header));
            }
        }


        private string _pathInstallation;

        /// <summary>
        /// Installation folder of the selected agent. Every read and write of config files,
        /// registration info and the service executable path is resolved from it, so it must be set
        /// before any of those calls.
        /// </summary>
        public string PathInstallation
        {
            get { return _pathInstallation; }
            set
            {
                _pathInstallation = value;
                OnPropertyChanged("PathInstallation");
            }
        }

        private int _index;

        /// <summary>
        /// Agent instance number taken from the AgentInfo. It is passed to service registration,
        /// service start, status reports and agent-info messages so each instance is addressed
        /// separately.
        /// </summary>
        public int Index
        {
            get { return _index; }
            set
            {
                _index = value;
                OnPropertyChanged(nameof(Index));
            }
        }

        /// <summary>
        /// Last AgentInfo received from the aggregator, kept alongside the values copied out of it
        /// into the bound properties.
        /// </summary>
        private AgentInfo SelectedAgent { get; set; }

        /// <summary>
        /// Shared aggregator obtained from EventAggregator.GetInstance. It delivers selection and
        /// start/stop messages to this view model, and this view model publishes log lines and
        /// agent-info changes through it.
        /// </summary>
        private EventAggregator _eventAgg;

        private bool _isBusy = false;

        /// <summary>
        /// Set to true while an agent selection is loaded and while the service is started or
        /// stopped, and set back to false at the end of those methods.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        #region input/output sdi

        private bool _invioRicezioneSdiEnable;

        /// <summary>
        /// Gates the SDI send/receive folder triple: on load the three client folders are cleared
        /// when this is false, and saving or checking sends empty paths in its place.
        /// </summary>
        public bool InvioRicezioneSdiEnable
        {
            get { return _invioRicezioneSdiEnable; }
            set
            {
                _invioRicezioneSdiEnable = value;
                OnPropertyChanged("InvioRicezioneSdiEnable");
            }
        }

        private string _folderIn01Client; // from node to agent, input, folderIn
        public string FolderIn01Client
        {
            get { return _folderIn01Client; }
            set
            {
                _folderIn01Client = value;
                OnPropertyChanged("FolderIn01Client");
            }
        }

        private string _folderOut01Client; // from agent to node, output 01, folderOut1
        public string FolderOut01Client
        {
            get { return _folderOut01Client; }
            set
            {
                _folderOut01Client = value;
                OnPropertyChanged("FolderOut01Client");
            }
        }

        private string _folderOut02Client; // from agent to node, output 02, folderOut2
        public string FolderOut02Client
        {
            get { return _folderOut02Client; }
            set
            {
                _folderOut02Client = value;
                OnPropertyChanged("FolderOut02Client");
            }
        }

        #endregion input/output sdi

        #region no sdi

        private bool _noSdiEnable;

        /// <summary>
        /// Like the other enable flags, it gates its folder: loading clears the folder when the
        /// flag is off, and saving and checking send an empty path instead of the stored one.
        /// </summary>
        public bool NoSdiEnable
        {
            get { return _noSdiEnable; }
            set
            {
                _noSdiEnable = value;
                OnPropertyChanged("NoSdiEnable");
            }
        }

        private string _folderInNoSDI; // from node to agent, input, folderInNoSdi
        public string FolderInNoSDI
        {
            get { return _folderInNoSDI; }
            set
            {
                _folderInNoSDI = value;
                OnPropertyChanged("FolderInNoSDI");
            }
        }

        #endregion no sdi

        #region cassetto fiscale

        private bool _passiveCassettoFiscaleEnable;

        public bool PassiveCassettoFiscaleEnable
        {
            get { return _passiveCassettoFiscaleEnable; }
            set
            {
                _passiveCassettoFiscaleEnable = value;
                OnPropertyChanged("PassiveCassettoFiscaleEnable");
            }
        }

        private string _folderInPassiveCassettoFiscale; // from node to agent, input, folderInPassiveFatturazione

        public string FolderInPassiveCassettoFiscale
        {
            get { return _folderInPassiveCassettoFiscale; }
            set
            {
                _folderInPassiveCassettoFiscale = value;
                OnPropertyChanged("FolderInPassiveCassettoFiscale");
            }
        }

        #endregion cassetto fiscale

        #region ordini nso

        private bool _ordiniNSOEnable;

        public bool OrdiniNSOEnable
        {
            get { return _ordiniNSOEnable; }
            set
            {
                _ordiniNSOEnable = value;
                OnPropertyChanged("OrdiniNSOEnable");
            }
        }

        private string _folderInOrdiniNSO; // from node to agent, input, folderInOrdiniNSO

        public string FolderInOrdiniNSO
        {
            get { return _folderInOrdiniNSO; }
            set
            {
                _folderInOrdiniNSO = value;
                OnPropertyChanged("FolderInOrdiniNSO");
            }
        }

        #endregion ordini nso

        #region ERP PACK

        private bool _erpPackEnable;

        public bool ErpPackEnable
        {
            get { return _erpPackEnable; }
            set
            {
                _erpPackEnable = value;
                OnPropertyChanged("ErpPackEnable");
            }
        }

        private string _folderInErpPack; // from node to agent, input, folderInErpPack

        public string FolderInErpPack
        {
            get { return _folderInErpPack; }
            set
            {
                _folderInErpPack = value;
                OnPropertyChanged("FolderInErpPack");
            }
        }

        private string _folderOut1ErpPack; // from agent to node, output 01, folderOut1ErpPack

        public string FolderOut1ErpPack
        {
            get { return _folderOut1ErpPack; }
            set
            {
                _folderOut1ErpPack = value;
                OnPropertyChanged("FolderOut1ErpPack");
            }
        }

        private string _folderOut2ErpPack; // from agent to node, output 02, folderOut2ErpPack
        public string FolderOut2ErpPack
        {
            get { return _folderOut2ErpPack; }
            set
            {
                _folderOut2ErpPack = value;
                OnPropertyChanged("FolderOut2ErpPack");
            }
        }

        #endregion ERP PACK

        #region docanalisi

        private bool _docAnalogiciEnable;

        public bool DocAnalogiciEnable
        {
            get { return _docAnalogiciEnable; }
            set
            {
                _docAnalogiciEnable = value;
                OnPropertyChanged("DocAnalogiciEnable");
            }
        }

        private string _folderInDocAnalogici;
        public string FolderInDocAnalogici
        {
            get { return _folderInDocAnalogici; }
            set
            {
                _folderInDocAnalogici = value;
                OnPropertyChanged("FolderInDocAnalogici");
            }
        }

        #endregion docanalisi

        #region standard folders

        /// <summary>
        /// Filled from the app-settings keys StandardFolderInput01, StandardFolderOutput01 and
        /// StandardFolderOutput02, and passed back under the same keys with every folder check and
        /// save.
        /// </summary>
        public string FolderIn01Standard { get; set; }
        public string FolderOut01Standard { get; set; }
        public string FolderOut02Standard { get; set; }

        #endregion standard folders

        #region configuration backup keeping time

        private int _backupKeepingTimeInDays;
        public int BackupKeepingTimeInDays
        {
            get
            {
                return _backupKeepingTimeInDays;
            }
            set
            {
                // Int32.MinValue is the sentinel for no keeping time: assigning it turns
                // IsEnabledBackupKeepingTime off, while any other value, zero and negatives
                // included, turns it on.
                if (value == Int32.MinValue)
                {
                    IsEnabledBackupKeepingTime = false;
                }
                else
                {
                    this.IsEnabledBackupKeepingTime = true;
                }
                _backupKeepingTimeInDays = value;
                OnPropertyChanged("BackupKeepingTimeInDays");
            }
        }

        private bool _isEnabledBackupKeepingTime = false;
        public bool IsEnabledBackupKeepingTime
        {
            get
            {
                return _isEnabledBackupKeepingTime;
            }
            set
            {
                _isEnabledBackupKeepingTime = value;
                OnPropertyChanged("IsEnabledBackupKeepingTime");
            }
        }
        #endregion configuration backup keeping time

        #region IsEnabledEditingFolder

        private bool _isEnabledEditingFolder = false;

        /// <summary>
        /// Recomputed by UpdateButtonsStatus: folders are editable whenever the service status text
        /// is anything but Running.
        /// </summary>
        public bool IsEnabledEditingFolder
        {
            get
            {
                return _isEnabledEditingFolder;
            }
            set
            {
                _isEnabledEditingFolder = value;
                OnPropertyChanged("IsEnabledEditingFolder");
            }
        }
        #endregion IsEnabledEditingFolder

        #region configuration node data

        private string _directoryAddress;
        public string DirectoryAddress
        {
            get
            {
                return _directoryAddress;
            }
            set
            {
                _directoryAddress = value;
                OnPropertyChanged("DirectoryAddress");
            }
        }

        private string _nodeName;
        public string NodeName
        {
            get
            {
                return _nodeName;
            }
            set
            {
                _nodeName = value;
                OnPropertyChanged("NodeName");
            }
        }
        private string _nodeGuid;
        public string NodeGuid
        {
            get
            {
                return _nodeGuid;
            }
            set
            {
                _nodeGuid = value;
                OnPropertyChanged("NodeGuid");
            }
        }

        private int _communicationPort;
        public int CommunicationPort
        {
            get
            {
                return _communicationPort;
            }
            set
            {
                _communicationPort = value;
                OnPropertyChanged("CommunicationPort");
            }
        }

        private int _webServerPort;
        public int WebServerPort
        {
            get
            {
                return _webServerPort;
            }
            set
            {
                _webServerPort = value;
                OnPropertyChanged("WebServerPort");
            }
        }

        /// <summary>
        /// Bearer token for the registration API. The first unregistration fetches it, and every
        /// later call reuses it for the life of this instance.
        /// </summary>
        private string _token = string.Empty;

        private string _accountName;
        public string AccountName
        {
            get
            {
                return _accountName;
            }
            set
            {
                _accountName = value;
                OnPropertyChanged("AccountName");
            }
        }

        private string _password;
        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        private string _nodeLicense = string.Empty;

        /// <summary>
        /// An empty license turns automatic unregistration off in UpdateButtonsStatus. A successful
        /// unregistration sets it to empty.
        /// </summary>
        public string NodeLicense
        {
            get { return _nodeLicense; }
            set
            {
                _nodeLicense = value;
                OnPropertyChanged("NodeLicense");
            }
        }

        private string _partitaIva = string.Empty;

        public string PartitaIva
        {
            get { return _partitaIva; }
            set
            {
                _partitaIva = value;
                OnPropertyChanged("PartitaIva");
            }
        }

        private string _infoRegistration;
        /// <summary>
        /// Failure paths set this to a pointer to the log view. Success paths copy the text
        /// produced by GetInfoRegistration.
        /// </summary>
        public string InfoRegistration
        {
            get
            {
                return _infoRegistration;
            }
            set
            {
                _infoRegistration = value;
                OnPropertyChanged("InfoRegistration");
            }
        }

        private bool _isEnabledAutomaticRegistration = false;
        /// <summary>
        /// Loaded from the registration info. UpdateButtonsStatus can only clear it, because it
        /// ANDs in the folder check, so only a reload through GetInfoRegistration or a registration
        /// result sets it again. While it is true, collaudo is disabled.
        /// </summary>
        public bool IsEnabledAutomaticRegistration
        {
            get { return _isEnabledAutomaticRegistration; }
            set
            {
                _isEnabledAutomaticRegistration = value;
                OnPropertyChanged("IsEnabledAutomaticRegistration");
            }
        }
        private bool _isEnabledAutomaticUNRegistration = false;
        public bool IsEnabledAutomaticUNRegistration
        {
            get { return _isEnabledAutomaticUNRegistration; }
            set
            {
                _isEnabledAutomaticUNRegistration = value;
                OnPropertyChanged("IsEnabledAutomaticUNRegistration");
            }
        }
        #endregion configuration node data

        #region configuration service

        /// <summary>
        /// Created once in the constructor. The status timer and all registration, folder and
        /// service calls go through this instance.
        /// </summary>
        private readonly AgentRegisterService agentRegisterService;

        private bool _isEnableEditService = false;
        public bool IsEnableEditService
        {
            get { return _isEnableEditService; }
            set
            {
                _isEnableEditService = value;
                // An empty property name is, by the INotifyPropertyChanged convention, read by WPF
                // bindings as every property changed. If BaseViewModel forwards the name
                // unchanged, this setter therefore refreshes all bindings, not just one.
                OnPropertyChanged("");
            }
        }
        // pulsanti Register Service
        private bool _isEnabledRegisterService = true;
        /// <summary>
        /// Starts as true so registration is offered until the first status check decides
        /// otherwise.
        /// </summary>
        public bool IsEnabledRegisterService
        {
            get { return _isEnabledRegisterService; }
            set
            {
                _isEnabledRegisterService = value;
                OnPropertyChanged("IsEnabledRegisterService");
            }
        }

        private bool _isEnabledUnRegisterService = false;
        public bool IsEnabledUnRegisterService
        {
            get { return _isEnabledUnRegisterService; }
            set
            {
                _isEnabledUnRegisterService = value;
                OnPropertyChanged("IsEnabledUnRegisterService");
            }
        }

        // pulsanti Start Service
        private bool _isEnabledStart = false;
        public bool IsEnabledStart
        {
            get { return _isEnabledStart; }
            set
            {
                _isEnabledStart = value;
                OnPropertyChanged("IsEnabledStart");
            }
        }

        // pulsanti Stop Service
        private bool _isEnabledStop = false;
        public bool IsEnabledStop
        {
            get { return _isEnabledStop; }
            set
            {
                _isEnabledStop = value;
                OnPropertyChanged("IsEnabledStop");
            }
        }

        // pulsanti Pause Service
        private bool _isEnabledPause = false;

        public bool IsEnabledPause
        {
            get { return _isEnabledPause; }
            set
            {
                _isEnabledPause = value;
                OnPropertyChanged("IsEnabledPause");
            }
        }

        // pulsanti Resume Service
        private bool _isEnabledResume = false;

        public bool IsEnabledResume
        {
            get { return _isEnabledResume; }
            set
            {
                _isEnabledResume = value;
                OnPropertyChanged("IsEnabledResume");
            }
        }

        // info service
        private string _serviceName = "DATUMAgent";

        /// <summary>
        /// The default name is used by the constructor's first status check. GetWindowsService
        /// replaces it with the selected Header with spaces removed, the same rule the status timer
        /// applies to folder names.
        /// </summary>
        public string ServiceName
        {
            get { return _serviceName; }
            set
            {
                _serviceName = value;
                OnPropertyChanged("ServiceName");
            }
        }

        private string _serviceDisplayName = "DATUM Agent";

        public string ServiceDisplayName
        {
            get { return _serviceDisplayName; }
            set
            {
                _serviceDisplayName = value;
                OnPropertyChanged("ServiceDisplayName");
            }
        }

        private string _serviceDescription = "Provides base functionalities for DATUM communication, scheduling, monitoring, remote execution, etc.";

        public string ServiceDescription
        {
            get { return _serviceDescription; }
            set
            {
                _serviceDescription = value;
                OnPropertyChanged("ServiceDescription");
            }
        }

        private string _serviceExecutablePath = string.Empty;

        public string ServiceExecutablePath
        {
            get { return _serviceExecutablePath; }
            set
            {
                _serviceExecutablePath = value;
                OnPropertyChanged("ServiceExecutablePath");
            }
        }

        // status service
        private string _statusService;

        /// <summary>
        /// Holds a ServiceControllerStatus name such as Running or Stopped. Null or empty becomes
        /// the text Service NOT Registered, which is the value UpdateButtonsStatus compares
        /// against. Nullable&lt;T&gt;.ToString() on a value-less nullable returns an empty string,
        /// so callers that turn a null status into text also end up here.
        /// </summary>
        public string StatusService
        {
            get { return _statusService; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    _statusService = "Service NOT Registered";
                else
                    _statusService = value;

                OnPropertyChanged("StatusService");
                // Every status assignment re-derives all button states. Folder and registration
                // properties must therefore already hold the selected agent's values when the
                // status is set.
                UpdateButtonsStatus();
            }
        }

        /// <summary>
        /// Derives every service, registration and collaudo button flag from StatusService, the
        /// folder properties and the registration data. The statements depend on each other's
        /// results, so their order matters.
        /// </summary>
        public void UpdateButtonsStatus()
        {
            bool isFolderConfigurateProperly = false;
            // The folder check runs unless all of the following hold: an SDI folder is empty, the
            // no-SDI, cassetto-fiscale and NSO inputs are all empty, an ERP-pack folder is empty,
            // and DocAnalogici is empty. For example, with only FolderInNoSDI set the check runs
            // and decides the flag. With every folder empty the check is skipped and the flag
            // stays false.
            if (!((string.IsNullOrEmpty(FolderIn01Client) || string.IsNullOrEmpty(FolderOut01Client) || string.IsNullOrEmpty(FolderOut02Client))
                  && (string.IsNullOrEmpty(FolderInNoSDI) && string.IsNullOrEmpty(FolderInPassiveCassettoFiscale) && string.IsNullOrEmpty(FolderInOrdiniNSO))
                  && (string.IsNullOrEmpty(FolderInErpPack) || string.IsNullOrEmpty(FolderOut1ErpPack) || string.IsNullOrEmpty(FolderOut2ErpPack)))
                  || !string.IsNullOrEmpty(FolderInDocAnalogici)
                )
            {
                FolderCheckResult resultCheckFolders = CheckFoldersInternal();
                isFolderConfigurateProperly = resultCheckFolders.IsSuccess;
            }

            // Stop is allowed in Running, Paused and the two pending states that lead toward
            // running. Pause is allowed only from Running or ContinuePending, and resume only from
            // Stopped.
            IsEnabledStop = (new[] { "Running", "Paused", "PausePending", "ContinuePending" }).Contains(StatusService);
            IsEnabledPause = (new[] { "Running", "ContinuePending" }).Contains(StatusService);
            IsEnabledResume = StatusService == "Stopped";
            // Registering the service, and editing its fields, is allowed only while no service
            // with this name exists.
            IsEnabledRegisterService = (new[] { "Service NOT Registered" }).Contains(StatusService);
            IsEnableEditService = IsEnabledRegisterService;
            IsEnabledEditingFolder = StatusService != "Running";
            // This reads IsEnabledAutomaticRegistration before the next line narrows it.
            // Unregistration needs the registration flag off, a stored license and no Windows
            // service.
            IsEnabledAutomaticUNRegistration = !IsEnabledAutomaticRegistration && !string.IsNullOrEmpty(NodeLicense) && StatusService == "Service NOT Registered";
            // &= can only turn the flag off: registration stays offered only when it was already
            // on and the folder check passed.
            IsEnabledAutomaticRegistration &= isFolderConfigurateProperly;
            // Unregistering the service needs an existing service that is not in any state where
            // Stop is enabled, that is neither running, paused nor pending toward running.
            IsEnabledUnRegisterService = !IsEnabledRegisterService && !IsEnabledStop && !IsEnabledRegisterService;
            // Start needs an existing service whose status is exactly Stopped.
            IsEnabledStart = StatusService == "Stopped" && !IsEnabledRegisterService;

            // test collaudo
            EnableCollaudoFattureStandardButton(InvioRicezioneSdiEnable &&
                !string.IsNullOrEmpty(FolderIn01Client) &&
                !string.IsNullOrEmpty(FolderOut01Client) &&
                !string.IsNullOrEmpty(FolderOut02Client)
                );
        }

        #region start type service

        /// <summary>
        /// Every assignment writes the start type to the Windows service through UpdateStartType.
        /// This includes the assignment CheckService makes right after reading the type, and null
        /// or empty is written as Automatic.
        /// </summary>
        public string SelectedStartTypeService
        {
            get { return _selectedStartTypeService; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    _selectedStartTypeService = "Automatic";
                else
                    _selectedStartTypeService = value;

                WindowsServiceManager.UpdateStartType(ServiceName, _selectedStartTypeService);
                OnPropertyChanged("SelectedStartTypeService");
            }
        }

        #endregion start type service

        private string _selectedStartTypeService = "Automatic";
        /// <summary>
        /// Four fixed folders plus five paths that GetStandardFolders appends from app settings.
        /// GenerateFolderTree creates each missing one. A missing app-settings key appends null,
        /// and creating that folder fails inside GenerateFolderTree's per-folder catch.
        /// </summary>
        private List<string> _listFolderToCreate = new List<string>() { "C:\\Dicom", "C:\\DicomFTP", "C:\\Upload", "C:\\Temp" };

        #endregion configuration service

        #region Collaudo

        #region status collaudo

        /// <summary>
        /// -1 means the current Header has no collaudo entry. Any other value is the integer value
        /// of that entry's CollaudoStates, refreshed by CheckCollaudo and by both collaudo timers.
        /// </summary>
        private int _statusCollaudo = -1;

        public int StatusCollaudo
        {
            get
            {
                return _statusCollaudo;
            }
            set
            {
                _statusCollaudo = value;
                OnPropertyChanged("StatusCollaudo");
            }
        }
        #endregion status collaudo
        #region name collaudo button

        private string _btnNameCollaudo = string.Empty;

        public string BtnNameCollaudo
        {
            get
            {
                return _btnNameCollaudo;
            }
            set
            {
                _btnNameCollaudo = value;
                OnPropertyChanged("BtnNameCollaudo");
            }
        }
        #endregion name collaudo button

        #region value conto alla rovescia collaudo

        /// <summary>
        ///  Time interval between timer TICK is one second.
        /// Time interval for collaudo is hard-coded to 30 minutes.
        /// </summary>
        private TimeSpan _maxDurationCollaudoCountDown = new TimeSpan(0, 30, 0);

        public int MaxDurationCollaudoCountDownMinutes
        {
            get
            {
                // TimeSpan.Minutes is the minutes component (0 to 59), not TotalMinutes. For the
                // 30-minute span it returns 30, but a span of one hour would return 0.
                return _maxDurationCollaudoCountDown.Minutes;
            }
            private set
            {
            }
        }

        private TimeSpan _valueCollaudoCountDown = TimeSpan.Zero;

        /// Conto alla rovescia per la durata massima del collaudo
        public TimeSpan ValueCollaudoCountDown
        {
            get { return _valueCollaudoCountDown; }
            set
            {
                _valueCollaudoCountDown = value;
                OnPropertyChanged("ValueCollaudoCountDown");
            }
        }

        #endregion value conto alla rovescia collaudo

        #region IsEnabledCollaudo

        private bool _isEnabledCollaudo = false;

        public bool IsEnabledCollaudo
        {
            get { return _isEnabledCollaudo; }
            set
            {
                _isEnabledCollaudo = value;
                OnPropertyChanged("IsEnabledCollaudo");
            }
        }

        private bool _isEnabledStartCollaudo = false;

        public bool IsEnabledStartCollaudo
        {
            get { return _isEnabledStartCollaudo; }
            set
            {
                _isEnabledStartCollaudo = value;
                OnPropertyChanged("IsEnabledStartCollaudo");
            }
        }

        /// <summary>
        /// Polling period of the collaudo check timer: ten seconds.
        /// </summary>
        private TimeSpan _maxIntervalCollaudoCheck = new TimeSpan(0, 0, 10);

        /// <summary>
        /// _timerStatus ticks every five seconds once SetRootPath starts it. StartCollaudo
        /// configures and starts the countdown and check timers, and each agent selection starts
        /// the buttons timer.
        /// </summary>
        private DispatcherTimer _timerStatus = new DispatcherTimer();
        private DispatcherTimer _timerInfo_OneShot = new DispatcherTimer();
        private DispatcherTimer _timerCollaudoCountDown = new DispatcherTimer();
        private DispatcherTimer _timerCollaudoCheck = new DispatcherTimer();
        private DispatcherTimer _timerCollaudoButtons = new DispatcherTimer();//,timer after node registration

        /// <summary>
        /// Collaudo state per agent, keyed by Header. Each entry keeps its start time, state and
        /// the output folder captured at start, so the timers can follow tests of agents that are
        /// no longer selected.
        /// </summary>
        private Dictionary<string, CollaudoParameters> _startTimesForCollaudo = new Dictionary<string, CollaudoParameters>();

        #endregion IsEnabledCollaudo

        #endregion Collaudo

        #endregion binded class members

        #region init

        public ConfiguratorTabsViewModel()
        {
            // show .Net 4.6 folder mandates Tls12 protocol
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Registers the selection and start/stop handlers. Messages can arrive from the moment
            // this returns.
            SetEventAggregator();

            ApplyAutomaticUNRegistration = new RelayCommand(async () =>
            {
                await StartAutomaticUNRegistration();
            });

            agentRegisterService = new AgentRegisterService();
            // Called only here, since each call appends its five paths to _listFolderToCreate
            // again.
            GetStandardFolders();
            // inizio
            StatusService = WindowsServiceManager.CheckService(ServiceName).ToString();

            // Only wires the five-second tick. The timer is started by SetRootPath, because the
            // tick throws while the root path is empty.
            SetTimerStatus();
            // The buttons timer is wired once here and started later by each agent selection.
            _timerCollaudoButtons.Tick += _timerCollaudoButtons_Tick;
        }

        private string _rootPath = string.Empty;
        /// <summary>
        /// Runs one status pass right away, so an empty or bad root fails in the caller, and only
        /// then starts the periodic timer.
        /// </summary>
        public void SetRootPath(string rootPath)
        {
            _rootPath = rootPath;
            // The tick handler ignores its sender and event arguments, so null is passed for both.
            _timerStatusAgents_Tick(null, null);
            _timerStatus.Start();
        }

        private void SetTimerStatus()
        {
            _timerStatus.Tick += _timerStatusAgents_Tick;
            _timerStatus.Interval = new TimeSpan(0, 0, 5);
        }

        /// <summary>
        /// For each agent folder, reports one status to the control-panel API: NotCompleted when an
        /// enabled feature lacks folders, when the automatic-registration flag is set or when no
        /// Windows service exists, otherwise Running, Stopped or Unknown from the service state.
        /// </summary>
        private void _timerStatusAgents_Tick(object sender, EventArgs e)
        {
            // check all instances of agents and status to rest Api control panel agents
            if (string.IsNullOrEmpty(_rootPath))
                throw new ApplicationException("ConfiguratorTabsViewModel: RootPath is EMPTY!! impossible check status");

            // take all agent folders
            DirectoryInfo instanceAgentDir = new DirectoryInfo(_rootPath);
            // The root folder's own name becomes a prefix filter over its parent. For example, a
            // root named Agent yields Agent, Agent2, Agent10 and any other sibling starting with
            // that name, the root itself included.
            string pattern = instanceAgentDir.Name;
            DirectoryInfo dirParents = instanceAgentDir.Parent;
            string filter = $"{pattern}*";
            DirectoryInfo[] dirs = dirParents.GetDirectories(filter);

            // pattern for agent instances numbers
            Regex regex = new Regex(@"DATUM Agent([0-9]*)");

            foreach (DirectoryInfo agentDir in dirs)
            {
                // get agent index number
                GroupCollection groups = regex.Match(agentDir.Name).Groups;
                string fi, fo1, fo2, fnosdi, fopcf, foNSO, fierpPack, foerpPack1, foerpPack2, fiDocAnalogici;
                bool sdiEnable, noSdiEnable, passiveCassettoFiscaleEnable, ordiniNSOEnable, erpPackEnable, docAnalogiciEnable;

                agentRegisterService.GetClientFolders(
                        agentDir.FullName,
                        out sdiEnable, out fi, out fo1, out fo2,
                        out noSdiEnable, out fnosdi,
                        out passiveCassettoFiscaleEnable, out fopcf,
                        out ordiniNSOEnable, out foNSO,
                        out erpPackEnable, out fierpPack, out foerpPack1, out foerpPack2,
                        out docAnalogiciEnable, out fiDocAnalogici);

                // && binds tighter than ||, so each clause reads as "feature disabled, or all of
                // its folders non-empty". The agent passes only when every enabled feature has all
                // of its folders set.
                if (!
                      (
                        (!sdiEnable || !string.IsNullOrEmpty(fi) && !string.IsNullOrEmpty(fo1) && !string.IsNullOrEmpty(fo2))
                        && (!noSdiEnable || !string.IsNullOrEmpty(fnosdi))
                        && (!passiveCassettoFiscaleEnable || !string.IsNullOrEmpty(fopcf))
                        && (!ordiniNSOEnable || !string.IsNullOrEmpty(foNSO))
                        && (!erpPackEnable || !string.IsNullOrEmpty(fierpPack) && !string.IsNullOrEmpty(foerpPack1) && !string.IsNullOrEmpty(foerpPack2))
                        && (!docAnalogiciEnable || !string.IsNullOrEmpty(fiDocAnalogici))
                      ))
                {
                    // folders sdi, nosdi, not properly configurated : agent status = 0
                    agentRegisterService.SendAgentStatus(StatusAgent.NotCompleted, !string.IsNullOrEmpty(groups[1].Value) ? Int32.Parse(groups[1].Value) : 0);
                }
                else
                {
                    string partitaIva;
                    bool isAutomaticRegistrationEnabledFlag, isFolderConfigurateProperlyFlag;
                    // Only the VAT number and the two flags are requested here. GUID, license and
                    // info text are discarded.
                    agentRegisterService.GetInfoRegistration(
                            agentDir.FullName,
                            out _,
                            out _,
                            out partitaIva,
                            out isAutomaticRegistrationEnabledFlag,
                            out isFolderConfigurateProperlyFlag,
                            out _
                            );
                    // While the automatic-registration flag is set, the agent is reported
                    // NotCompleted without looking at its Windows service.
                    if (isAutomaticRegistrationEnabledFlag)
                    {
                        agentRegisterService.SendAgentStatus(StatusAgent.NotCompleted, !string.IsNullOrEmpty(groups[1].Value) ? Int32.Parse(groups[1].Value) : 0);
                    }
                    else
                    {
                        // check agent service status
                        string agentInstanceCompleteName = agentDir.Name.Replace(" ", "");
                        // The service name is the folder name with spaces removed, the same rule
                        // GetWindowsService applies to Header. A null status means no such service
                        // exists.
                        ServiceControllerStatus? checkStatus = WindowsServiceManager.CheckService(agentInstanceCompleteName);
                        if (checkStatus == null)
                        {
                            // windows service not registered :agent status= 0
                            agentRegisterService.SendAgentStatus(StatusAgent.NotCompleted, !string.IsNullOrEmpty(groups[1].Value) ? Int32.Parse(groups[1].Value) : 0);
                        }
                        else
                        {
                            // Only Running and Stopped map to their own status. Paused and the
                            // pending states are reported as Unknown.
                            switch (checkStatus.Value)
                            {
                                case ServiceControllerStatus.Running:
                                    agentRegisterService.SendAgentStatus(StatusAgent.Running, !string.IsNullOrEmpty(groups[1].Value) ? Int32.Parse(groups[1].Value) : 0);
                                    break;

                                case ServiceControllerStatus.Stopped:
                                    agentRegisterService.SendAgentStatus(StatusAgent.Stopped, !string.IsNullOrEmpty(groups[1].Value) ? Int32.Parse(groups[1].Value) : 0);
                                    break;

                                default:
                                    agentRegisterService.SendAgentStatus(StatusAgent.Unknown, !string.IsNullOrEmpty(groups[1].Value) ? Int32.Parse(groups[1].Value) : 0);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        #endregion init;

        #region AgentInfo methods

        /// <summary>
        /// Set EventAggregator
        /// </summary>
        private void SetEventAggregator()
        {
            _eventAgg = EventAggregator.GetInstance();
            // AgentInfo messages are selection changes. Start and stop messages reuse the same
            // service methods the view calls.
            _eventAgg.RegisterHandler<AgentInfo>(SelectionChangeHandler);
            _eventAgg.RegisterHandler<StartAgentMessage>(StartAgentHandler);
            _eventAgg.RegisterHandler<StopAgentMessage>(StopAgentHandler);
        }

        /// <summary>
        /// Handle changes in the selected agent
        /// </summary>
        /// <param name="message">parametro con le info dell' Agent</param>
        private async void SelectionChangeHandler(AgentInfo message)
        {
            // This is async void because it is an aggregator callback. An exception thrown after
            // an await surfaces on the dispatcher instead of returning to the sender.
            IsBusy = true;
            SelectedAgent = message;
            Header = message.Header;

            PathInstallation = message.PathInstallation;

            Index = message.Index;

            string fi, fo1, fo2, fo3, fopcf, fiNSO, fierpPack, foerpPack1, foerpPack2, fiDocAnalogici;
            bool invioRicezioneSdiEnable, foldersNoSdiEnable;
            agentRegisterService.GetClientFolders(PathInstallation,
                out invioRicezioneSdiEnable, out fi, out fo1, out fo2,
                out foldersNoSdiEnable, out fo3,
                out bool folderPassiveCassettoFiscaleEnable, out fopcf,
                out bool folderInOrdiniNSOEnable, out fiNSO,
                out bool folderInErpPackEnable, out fierpPack, out foerpPack1, out foerpPack2,
                out bool folderInDocAnalogiciEnable, out fiDocAnalogici);

            InvioRicezioneSdiEnable = invioRicezioneSdiEnable;

            NoSdiEnable = foldersNoSdiEnable;

            PassiveCassettoFiscaleEnable = folderPassiveCassettoFiscaleEnable;

            OrdiniNSOEnable = folderInOrdiniNSOEnable;

            ErpPackEnable = folderInErpPackEnable;

            DocAnalogiciEnable = folderInDocAnalogiciEnable;

            // Paths of a disabled feature are blanked in the view, matching what SaveInOutFolders
            // and the checks send for it.
            FolderIn01Client = InvioRicezioneSdiEnable ? fi : string.Empty;

            FolderOut01Client = InvioRicezioneSdiEnable ? fo1 : string.Empty;

            FolderOut02Client = InvioRicezioneSdiEnable ? fo2 : string.Empty;

            FolderInNoSDI = foldersNoSdiEnable ? fo3 : string.Empty;

            FolderInPassiveCassettoFiscale = PassiveCassettoFiscaleEnable ? fopcf : string.Empty;

            FolderInOrdiniNSO = OrdiniNSOEnable ? fiNSO : string.Empty;

            FolderInErpPack = ErpPackEnable ? fierpPack : string.Empty;

            FolderOut1ErpPack = ErpPackEnable ? foerpPack1 : string.Empty;

            FolderOut2ErpPack = ErpPackEnable ? foerpPack2 : string.Empty;

            FolderInDocAnalogici = DocAnalogiciEnable ? fiDocAnalogici : string.Empty;

            // Registration data is loaded before the service status, because the StatusService
            // assignment in CheckService reads NodeLicense and IsEnabledAutomaticRegistration.
            UpdateInfoRegistration();

            // aggiorno i campi della TabItem Windows Service
            await GetWindowsService();

            // aggiorno i campi delal TabItm Configuration
            GetConfiguration();

            // Runs after GetWindowsService, which sets ServiceName from Header. Its StatusService
            // assignment then recomputes the buttons with every value of the new agent in place.
            await CheckService();

            // Reads StatusService and IsEnabledAutomaticRegistration, so it comes after both are
            // loaded.
            CheckCollaudo();

            _timerCollaudoButtons.Start();

            IsBusy = false;
        }

        public void UpdateInfoRegistration()
        {
            // Node Registration
            string nodeGuid, nodeLicense, infoRegistration, partitaIva;
            bool isAutomaticRegistration, isFolderConfigurateProperly;
            // The folder-check flag from the registration info is not used here.
            // UpdateButtonsStatus computes its own, and this method does not recompute button
            // states.
            agentRegisterService.GetInfoRegistration(
                   PathInstallation,
                   out nodeGuid,
                   out nodeLicense,
                   out partitaIva,
                   out isAutomaticRegistration,
                   out isFolderConfigurateProperly,
                   out infoRegistration
                   );

            NodeLicense = nodeLicense;
            NodeGuid = nodeGuid;
            PartitaIva = partitaIva;
            IsEnabledAutomaticRegistration = isAutomaticRegistration;
            InfoRegistration = infoRegistration;
        }

        #endregion AgentInfo methods

        #region Configurator Tabs methods

        private void GetStandardFolders()
        {
            // NameValueCollection.Get returns null for a missing key, so a missing standard-folder
            // setting becomes a null path.
            NameValueCollection appSettings = ConfigurationManager.AppSettings;

            FolderIn01Standard = appSettings.Get("StandardFolderInput01");
            FolderOut01Standard = appSettings.Get("StandardFolderOutput01");
            FolderOut02Standard = appSettings.Get("StandardFolderOutput02");

            _listFolderToCreate.Add(FolderIn01Standard);
            _listFolderToCreate.Add(FolderOut01Standard);
            _listFolderToCreate.Add(FolderOut02Standard);
            _listFolderToCreate.Add(appSettings.Get("StandardFolderProcOutput"));
            _listFolderToCreate.Add(appSettings.Get("StandardFolderProc"));
        }

        /// <summary>
        /// Save input/output folders in config/app.config
        /// </summary>
        public async Task<bool> SaveInOutFolders()
        {
            // Disabled features are saved with empty paths, so a flag turned off also drops its
            // stored folders. The result is whatever the service reports.
            return await agentRegisterService.SaveInOutFolders(
                PathInstallation,
                new AgentConfig
                {
                    InvioRicezioneSdiEnable = InvioRicezioneSdiEnable,
                    FolderIn = InvioRicezioneSdiEnable ? FolderIn01Client : string.Empty,
                    FolderOut1 = InvioRicezioneSdiEnable ? FolderOut01Client : string.Empty,
                    FolderOut2 = InvioRicezioneSdiEnable ? FolderOut02Client : string.Empty,

                    NoSDIEnable = NoSdiEnable,
                    FolderInNoSdi = NoSdiEnable ? FolderInNoSDI : string.Empty,

                    PassiveCassettoFiscaleEnable = PassiveCassettoFiscaleEnable,
                    FolderInPassiveCassettoFiscale = PassiveCassettoFiscaleEnable ? FolderInPassiveCassettoFiscale : string.Empty,

                    OrdiniNSOEnable = OrdiniNSOEnable,
                    FolderInOrdiniNSO = OrdiniNSOEnable ? FolderInOrdiniNSO : string.Empty,

                    ErpPackEnable = ErpPackEnable,
                    FolderInErpPack = ErpPackEnable ? FolderInErpPack : string.Empty,
                    FolderOut1ErpPack = ErpPackEnable ? FolderOut1ErpPack : string.Empty,
                    FolderOut2ErpPack = ErpPackEnable ? FolderOut2ErpPack : string.Empty,

                    DocAnalogiciEnable = DocAnalogiciEnable,
                    FolderInDocAnalogici = DocAnalogiciEnable ? FolderInDocAnalogici : string.Empty
                },
                new NameValueCollection()
                {
                    { "StandardFolderInput01", FolderIn01Standard },
                    { "StandardFolderOutput01", FolderOut01Standard },
                    { "StandardFolderOutput02", FolderOut02Standard }
                }
            );
        }

        #region configuration methods

        public bool SaveBackupKeepingTime()
        {
            // Passes the sentinel-driven enable flag together with the day count, so
            // Int32.MinValue is saved with the flag off.
            return agentRegisterService.SaveBackupKeepingTime(PathInstallation, IsEnabledBackupKeepingTime, BackupKeepingTimeInDays);
        }

        public void GenerateFolderTree()
        {
            string msg = "Generate Folder Tree";
            Log.Information(msg);
            AddMessaggeToLogView(msg, TypeMessage.Information);

            // Each folder has its own try, so one failure is logged and the remaining folders are
            // still created.
            foreach (string folderName in _listFolderToCreate)
            {
                try
                {
                    if (!Directory.Exists(folderName))
                    {
                        Directory.CreateDirectory(folderName);
                        msg = $"Created folder:{folderName}";
                        Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);
                    }
                    else
                    {
                        msg = $"Folder {folderName} already exists";
                        Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);
                    }
                }
                catch (Exception ex)
                {
                    msg = ex.LogException($"Impossible Create folder \"{folderName}\"");
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
            }
        }

        #endregion configuration methods

        #region service methods

        private async Task GetWindowsService()
        {
            // Service name rule: Header with spaces removed, for example "Agent 2" becomes
            // "Agent2". CheckService and every later service call use this name.
            ServiceName = Header.Replace(" ", "");

            string serviceDisplayName = string.Empty;
            string serviceDescription = string.Empty;
            // I run this function asyncronously
            // The await returns to the UI thread, so the bound properties are assigned there.
            await Task.Run(async () =>
            {
                serviceDisplayName = await WindowsServiceManager.GetDisplayName(ServiceName);
                serviceDescription = await WindowsServiceManager.GetDescription(ServiceName);
            });
            ServiceDisplayName = serviceDisplayName;
            ServiceDescription = serviceDescription;

            // Read on the UI thread after the two lookups complete.
            ServiceExecutablePath = agentRegisterService.GetServiceExecutablePath(PathInstallation);
        }

        public void GetConfiguration()
        {
            // Three sources: the node configuration file, service.config in the installation
            // folder, and the remoting file.
            NodeConfigurationFileModel nodeFileModel = ConfigurationInfoManager.GetNodeConfigurationFile(PathInstallation);
            string nodeServicesConfigPath = Path.Combine(PathInstallation, "service.config");
            NodeServiceFileModel nodeServiceFileModel = ConfigurationInfoManager.GetNodeServiceFile(nodeServicesConfigPath);

            NodeRemotingFileModel nodeRemotingFileModel = ConfigurationInfoManager.GetNodeRemotingFile(PathInstallation);

            // Values are copied only when all three files load. Otherwise nothing is assigned and
            // the fields keep the values they held before, possibly those of the previously
            // selected agent.
            if (nodeFileModel != null && nodeServiceFileModel != null && nodeRemotingFileModel != null)
            {
                DirectoryAddress = nodeFileModel.DirectoryWS;
                NodeName = nodeFileModel.NodeName;
                // Passes through the BackupKeepingTimeInDays setter, so a stored Int32.MinValue
                // disables the keeping-time option.
                BackupKeepingTimeInDays = nodeFileModel.DeleteOldFilesAction_Override_OlderThan_InDays;

                CommunicationPort = nodeRemotingFileModel.Port;
                WebServerPort = nodeServiceFileModel.Port;
                AccountName = nodeServiceFileModel.AccountName;
                Password = nodeServiceFileModel.Password;
            }
        }

        public void SavePartitaIva()
        {
            NodeInfoRegistrationManager.SavePartitaIva(PathInstallation, PartitaIva);
        }

        /// <summary>
        /// Registration flow: validate the license, get a token if none is cached, register with
        /// the agent version and VAT number, copy the returned node data into the properties, then
        /// recompute the buttons.
        /// </summary>
        public async Task StartAutomaticRegistration()
        {
            // Check input node license
            string nodeLicenseWithoutBlanks = NodeLicense;

            // The local copy starts as NodeLicense and is passed by reference so the check can
            // replace it. That value, not NodeLicense, is what the registration sends.
            if (!agentRegisterService.CheckNodeLicense(NodeLicense, ref nodeLicenseWithoutBlanks))
            {
                InfoRegistration = "see Log below!";
                IsBusy = false;
                return;
            }

            // get token for Api Call
            if (string.IsNullOrEmpty(_token))
            {
                // If fetching the token fails the method returns quietly, without touching
                // InfoRegistration or the buttons.
                var tokenResponse = await agentRegisterService.SendGetAccessTokenAsync();
                if (tokenResponse.succes)
                    _token = tokenResponse.response;
                else
                    return;
            }

            string msg = $"StartAutomaticRegistration";
            Log.Information(msg);
            AddMessaggeToLogView(msg, TypeMessage.Information);

            string agentVersion = agentRegisterService.GetAgentVersion(PathInstallation);

            var registrationData = await agentRegisterService.StartRegistrationAsync(
                _token,
                agentVersion,
                PathInstallation,
                nodeLicenseWithoutBlanks,
                PartitaIva
                );

            // On failure the fields are left as they were. Only the button states are recomputed.
            if (registrationData.IsSuccess)
            {
                DirectoryAddress = registrationData.DirectoryAddress;
                NodeName = registrationData.NodeName;
                CommunicationPort = registrationData.CommunicationPort;
                WebServerPort = registrationData.WebServerPort;
                NodeLicense = registrationData.NodeLicense;
                NodeGuid = registrationData.NodeGuid;
                PartitaIva = registrationData.PartitaIva;
                IsEnabledAutomaticRegistration = registrationData.IsEnabledAutomaticRegistration;
                InfoRegistration = registrationData.InfoRegistration;
            }

            UpdateButtonsStatus();
        }

        public async Task StartAutomaticUNRegistration()
        {
            string msg = string.Empty;
            // A null, empty or whitespace-only license is rejected before any network call.
            if (string.IsNullOrEmpty(NodeLicense) || string.IsNullOrWhiteSpace(NodeLicense))
            {
                InfoRegistration = "see Log below!";
                msg = $"NodeLicense \"{NodeLicense}\" not correct!!";

                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);

                return;
            }

            // get token for Api Call
            if (string.IsNullOrEmpty(_token))
            {
                var tokenResponse = await agentRegisterService.SendGetAccessTokenAsync();
                if (tokenResponse.succes)
                    _token = tokenResponse.response;
                else
                    return;
            }

            msg = $"StartAutomaticUNRegistration";
            Log.Information(msg);
            AddMessaggeToLogView(msg, TypeMessage.Information);

            // Runs after the token is cached, because the license check and the unregister request
            // both send _token.
            await StartUNRegisteringAsync();

            UpdateButtonsStatus();
        }

        /// <summary>
        /// (not used)
        /// </summary>
        private async Task StartAsync()
        {
            string pcName = string.Empty;
            string internalIp = string.Empty;
            string motherBoardSerialNumber = string.Empty;
            InfoMachine infoMachine = agentRegisterService.GetInfoMachine(ref pcName, ref internalIp, ref motherBoardSerialNumber);
            // get port for comunication between kdatum-node and kdatum-agent from remoting configuration file
            int communicationPort = ConfigurationInfoManager.GetNodeRemotingFile(PathInstallation).Port;
            // check if nodeLicense is already assigned

            var checkLicenseNodeResponse = await agentRegisterService.SendCheckNodeLicenseRequestAsync(_token, NodeLicense);

            if (checkLicenseNodeResponse.succes)
            {
                JObject checkResponse = JObject.Parse(checkLicenseNodeResponse.response);

                if ((bool)checkResponse["assignedToNode"])
                {
                    InfoRegistration = "see Log below!";
                    string msg = $" Response Send Check NodeLicense Request:{NodeLicense} NodeLicense already ASSIGNED!";
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                    return;
                }
            }
            else
            {
                InfoRegistration = "see Log below!";
                string msg = $" Response Send Check NodeLicense Request:{checkLicenseNodeResponse.succes.ToString()}\n!";
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);
                return;
            }

            // get agentVersion from local agent file version
            string agentVersion = agentRegisterService.GetAgentVersion(PathInstallation);

            var registrationResponse = await agentRegisterService.SendRegistrationRequestAsync(
                NodeLicense,
                PartitaIva,
                pcName,
                agentVersion,
                internalIp,
                communicationPort
                );

            if (!registrationResponse.succes)
            {
                string nodeGuidInstalled = NodeInfoRegistrationManager.LoadNodeInfoRegistration(PathInstallation).NodeName;
                InfoRegistration = "see Log below!";
                if (!string.IsNullOrEmpty(nodeGuidInstalled))
                {
                    //Checking registration
                    var checkResponse = await agentRegisterService.SendCheckRegistrationRequestAsync(NodeInfoRegistrationManager.LoadNodeInfoRegistration(PathInstallation).NodeGuid);
                }
                return;
            }
            JObject response = JObject.Parse(registrationResponse.response);
            DirectoryAddress = response["DirectoryWS"].ToString();
            NodeName = response["NodeName"].ToString();
            CommunicationPort = communicationPort;
            WebServerPort = (int)response["WebServerPort"];

            NodeConfigurationFileModel confModel = new NodeConfigurationFileModel();
            confModel.DirectoryWS = response["DirectoryWS"].ToString();
            confModel.NodeName = response["NodeName"].ToString();
            confModel.DicomServer = response["DicomServer"].ToString();
            confModel.DicomEndPoint = response["DicomEndPoint"].ToString();

            // update configuration/nodeagent.config file
            ConfigurationInfoManager.UpdateNodeConfigurationFile(PathInstallation, confModel);
            NodeServiceFileModel servModel = new NodeServiceFileModel();
            servModel.Port = (int)response["WebServerPort"];
            ConfigurationInfoManager.UpdateNodeServiceFile(PathInstallation, servModel);

            NodeInfoRegistrationManager.SaveNodeGuidName(PathInstallation, response["NodeGuid"].ToString(), response["NodeName"].ToString());
            NodeInfoRegistrationManager.SaveNodeLicense(PathInstallation, NodeLicense);

            string nodeGuid, nodeLicense, pIva, infoRegistration;
            bool isEnabledAutomaticRegistration, isFolderConfigurateProperly;
            agentRegisterService.GetInfoRegistration(
                PathInstallation,
                out nodeGuid,
                out nodeLicense,
                out pIva,
                out isEnabledAutomaticRegistration,
                out isFolderConfigurateProperly,
                out infoRegistration
                );

            NodeGuid = nodeGuid;
            PartitaIva = pIva;
            IsEnabledAutomaticRegistration = isEnabledAutomaticRegistration;
            InfoRegistration = infoRegistration;
        }

        /// <summary>
        /// ApiCall to UnRegister Agent
        /// </summary>
        private async Task StartUNRegisteringAsync()
        {
            // Unregistration steps: the API must confirm the license is assigned to a node, then
            // the unregister request is sent, and only a reply with a non-empty NodeGuid clears
            // the local registration.
            var checkLicenseNodeResponse = await agentRegisterService.SendCheckNodeLicenseRequestAsync(_token, NodeLicense);

            if (checkLicenseNodeResponse.succes)
            {
                JObject checkResponse = JObject.Parse(checkLicenseNodeResponse.response);

                // Unregistration is refused when the API says the license is not assigned, since
                // there is nothing to remove.
                if (!(bool)checkResponse["assignedToNode"])
                {
                    InfoRegistration = "see Log below!";
                    string msg1 = $" Response Send Check NodeLicense Request:{NodeLicense} NodeLicense NOT ASSIGNED!";
                    Log.Error(msg1);
                    AddMessaggeToLogView(msg1, TypeMessage.Error);
                    return;
                }
            }
            else
            {
                InfoRegistration = "see Log below!";
                string msg1 = $" Response Send Check NodeLicense Request:{checkLicenseNodeResponse.succes.ToString()}\n!";
                Log.Error(msg1);
                AddMessaggeToLogView(msg1, TypeMessage.Error);
                return;
            }

            string msg = $"(Name,Guid,License)=({NodeName},{NodeGuid},{NodeLicense})";
            Log.Information(msg);
            AddMessaggeToLogView(msg, TypeMessage.Information);

            // send unregister request
            var unRegistrationResponse = await SendUnRegistrationRequestAsync(
                NodeGuid,
                NodeName,
                NodeLicense
                );

            // On a failed request, a registration check is sent for the stored GUID if a node name
            // is still stored. Local data is left unchanged.
            if (!unRegistrationResponse.succes)
            {
                string nodeName = NodeInfoRegistrationManager.LoadNodeInfoRegistration(PathInstallation).NodeName;
                InfoRegistration = "see Log below!";
                if (!string.IsNullOrEmpty(nodeName))
                {
                    //Checking registration
                    var checkResponse = await agentRegisterService.SendCheckRegistrationRequestAsync(NodeInfoRegistrationManager.LoadNodeInfoRegistration(PathInstallation).NodeGuid);
                }
                return;
            }
            JObject response = JObject.Parse(unRegistrationResponse.response);
            // Guid.Parse throws on text that is not a GUID. An all-zero GUID leaves the stored
            // registration untouched.
            if (Guid.Parse(response["NodeGuid"].ToString()) != Guid.Empty)
            {
                // A new, unfilled model is written so the stored directory address and node name
                // are blanked.
                NodeConfigurationFileModel confModel = new NodeConfigurationFileModel();
                // clean directory address in nodeagent.config file
                ConfigurationInfoManager.UpdateNodeConfigurationFile(PathInstallation, confModel);

                // Blanks the stored GUID, name and license, so a later GetInfoRegistration
                // reflects the unregistered state.
                NodeInfoRegistrationManager.SaveNodeGuidName(PathInstallation, "", "");
                NodeInfoRegistrationManager.SaveNodeLicense(PathInstallation, "");

                string nodeGuid, nodeLicense, pIva, infoRegistration;
                bool isEnabledAutomaticRegistration, isFolderConfigurateProperly;
                agentRegisterService.GetInfoRegistration(
                    PathInstallation,
                    out nodeGuid,
                    out nodeLicense,
                    out pIva,
                    out isEnabledAutomaticRegistration,
                    out isFolderConfigurateProperly,
                    out infoRegistration
                    );

                PartitaIva = pIva;
                IsEnabledAutomaticRegistration = isEnabledAutomaticRegistration;
                InfoRegistration = infoRegistration;

                //reset field
                NodeName = "";
                // Clearing the license makes the UpdateButtonsStatus call in
                // StartAutomaticUNRegistration turn unregistration off.
                NodeGuid = "";
                NodeLicense = "";
            }
        }

        /// <summary>
        /// UnRegister Agent
        /// </summary>
        /// <param name="nodeGuid">nodeGuid istallato sul client, in configuration/nodeGuid.config</param>
        /// <param name="nodeName">nodeName istallato sul client, in configuration/nodeGuid.config</param>
        /// <param name="nodeLicense">partitaIva riconosciuta dal sistema di erogazione</param>

        private async Task<(bool succes, string response)> SendUnRegistrationRequestAsync(
            string nodeGuid,
            string nodeName,
            string nodeLicense
            )
        {
            (string response, HttpStatusCode statuscode) result = default;
            // Stays true only when the call completes with HTTP 200. Any other status code or any
            // exception makes it false.
            bool isOkRequest = true;
            try
            {
                //  Request body
                var jsonBody = new JObject();
                jsonBody["nodeGuid"] = nodeGuid;
                jsonBody["nodeName"] = nodeName;
                jsonBody["nodeLicense"] = nodeLicense;
                // The JSON body carries the three identifiers as nodeGuid, nodeName and
                // nodeLicense, sent as UTF-8 application/json.
                var content = new StringContent(jsonBody.ToString(), Encoding.UTF8, "application/json");

                string completeServerUriPath = $"{_environments.ServerDirectoryRestUriPath}/agent/unregister";
                Uri uri = new Uri(completeServerUriPath);

                string msg = $"Send UnRegistration Request";
                Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);
                // Sends the cached token as a bearer token, so the caller must fill _token first.
                result = await PostURIAsync(uri, content, _token);

                if (result.statuscode != HttpStatusCode.OK)
                {
                    isOkRequest = false;
                }
                else
                {
                    msg = $"Response UnRegistration Request: ok";
                    Log.Information(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Information);
                }
            }
            catch (Exception ex)
            {
                string msg = ex.LogException("Impossible Send UnRegistration Request");
                Log.Error(msg);
                AddMessaggeToLogView(msg, TypeMessage.Error);
                isOkRequest = false;
                // After an exception the response is empty, and the caller treats it as a failure
                // without parsing it.
                result.response = string.Empty;
            }

            return (isOkRequest, result.response);
        }

        /// <summary>
        /// Post HTTP method with uri, content and eventually a token for authorization
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="content"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        private async Task<(string response, HttpStatusCode statuscode)> PostURIAsync(Uri uri, HttpContent content, string token = null)
        {
            string response = string.Empty;

            // Creates and disposes a new HttpClient for each call, so headers set here apply only
            // to this request.
            using (var client = new HttpClient())
            {
                // No Authorization header is added when the token is null or empty.
                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                }

                HttpResponseMessage result = await client.PostAsync(uri, content);

                // Only a success status returns the body. Otherwise the response stays empty and
                // the status code tells the caller what happened.
                if (result.IsSuccessStatusCode)
                {
                    response = await result.Content.ReadAsStringAsync();
                }
                else
                {
                    // Reads the error body synchronously with .Result so it can be included in the
                    // log line.
                    string msg = $"statuscode={(int)result.StatusCode} reason={result.ReasonPhrase}({result.Content.ReadAsStringAsync().Result})";
                    Log.Error(msg);
                    AddMessaggeToLogView(msg, TypeMessage.Error);
                }
                return (response, result.StatusCode);
            }
        }

        /// <summary>
        /// Register Service at windows service after checking the configured folders, then update the service status.
        /// </summary>
        public async Task<bool> RegisterService()
        {
            // Unlike CheckFoldersInternal, this config carries only the folder paths, not the
            // enable flags. Disabled features still send empty paths.
            FolderCheckResult risCheckFolders = AgentRegisterService.CheckFolders(
                new AgentConfig
                {
                    FolderIn = InvioRicezioneSdiEnable ? FolderIn01Client : string.Empty,
                    FolderOut1 = InvioRicezioneSdiEnable ? FolderOut01Client : string.Empty,
                    FolderOut2 = InvioRicezioneSdiEnable ? FolderOut02Client : string.Empty,

                    FolderInNoSdi = NoSdiEnable ? FolderInNoSDI : string.Empty,

                    FolderInPassiveCassettoFiscale = PassiveCassettoFiscaleEnable ? FolderInPassiveCassettoFiscale : string.Empty,

                    FolderInOrdiniNSO = OrdiniNSOEnable ? FolderInOrdiniNSO : string.Empty,

                    FolderInErpPack = ErpPackEnable ? FolderInErpPack : string.Empty,
                    FolderOut1ErpPack = ErpPackEnable ? FolderOut1ErpPack : string.Empty,
                    FolderOut2ErpPack = ErpPackEnable ? FolderOut2ErpPack : string.Empty,

                    FolderInDocAnalogici = DocAnalogiciEnable ? FolderInDocAnalogici : string.Empty
                },
                new NameValueCollection()
                {
                    { "StandardFolderInput01", FolderIn01Standard },
                    { "StandardFolderOutput01", FolderOut01Standard },
                    { "StandardFolderOutput02", FolderOut02Standard }
                }
            );
            if (risCheckFolders.IsSuccess)
            {
                // Registers the service under the current name, display name, executable path,
                // start type, index and account. Reading the status back then refreshes every
                // button.
                await agentRegisterService.RegisterService(ServiceName, ServiceDisplayName, ServiceDescription, ServiceExecutablePath, SelectedStartTypeService, Index, AccountName, Password);
                StatusService = agentRegisterService.GetStatusService(ServiceName);
            }
            else
            {
                string msg = risCheckFolders.Message;
                Log.Information(msg);
                AddMessaggeToLogView(msg, TypeMessage.Information);
            }

            // Returns true on both paths. A failed folder check is reported only through the log
            // view.
            return true;
        }

        /// <summary>
        /// UnRegister (Delete) Service from windows service
        /// </summary>
        public async Task<bool> UnRegisterService()
        {
            // After removal, the status read back normally maps to Service NOT Registered, and the
            // dashboard is told through a ChangeInfoAgentMessage.
            await WindowsServiceManager.UnRegisterService(ServiceName);
            StatusService = agentRegisterService.GetStatusService(ServiceName);
            SendAgentInfo("windows service not registered", Index);
            return true;
        }

        /// <summary>
        /// Check if Service is Registered or not
        /// </summary>
        public async Task CheckService()
        {
            // Both service queries run on pool threads, and the awaits resume on the UI thread to
            // assign the bound properties.
            ServiceControllerStatus? checkStatus = null;
            await Task.Run(() =>
            {
                checkStatus = WindowsServiceManager.CheckService(ServiceName);
            });
            // A null status, meaning no service, becomes null text, which the setter turns into
            // Service NOT Registered.
            StatusService = checkStatus?.ToString();

            ServiceStartMode? startTypeService = null;
            // I run this function asyncronously
            await Task.Run(() =>
            {
                startTypeService = WindowsServiceManager.CheckStartTypeService(ServiceName);
            });

            // The status is set first, then the start type, whose setter writes the value back to
            // the service.
            SelectedStartTypeService = startTypeService?.ToString();
        }

        /// <summary>
        /// Start Agent Service
        /// </summary>
        public async Task StartService()
        {
            IsBusy = true;
            // Starting goes through AgentRegisterService with the instance index. The status read
            // back then drives the buttons.
            await agentRegisterService.StartService(ServiceName, Index);
            StatusService = agentRegisterService.GetStatusService(ServiceName);
            IsBusy = false;
        }

        /// <summary>
        /// Stop Agent Service
        /// </summary>
        public async Task StopService()
        {
            IsBusy = true;
            // Called synchronously with 1000 as its argument. Only the status read that follows
            // runs on a pool thread.
            WindowsServiceManager.StopService(ServiceName, 1000);

            string statusService = string.Empty;

            await Task.Run(() =>
            {
                statusService = WindowsServiceManager.CheckService(ServiceName).ToString();
            });
            StatusService = statusService;
            // Reports Stopped to the control panel whatever status was just read back.
            agentRegisterService.SendAgentStatus(StatusAgent.Stopped, Index);

            IsBusy = false;
        }

        public void PauseService()
        {
            // Runs on the calling thread and re-reads the status so the buttons follow the new
            // state.
            WindowsServiceManager.PauseService(ServiceName, 1000);
            StatusService = WindowsServiceManager.CheckService(ServiceName).ToString();
        }

        public void ContinueService()
        {
            WindowsServiceManager.ContinueService(ServiceName, 1000);
            StatusService = WindowsServiceManager.CheckService(ServiceName).ToString();
        }

        public void RefreshService()
        {
            WindowsServiceManager.RefreshService(ServiceName);
            StatusService = WindowsServiceManager.CheckService(ServiceName).ToString();
        }

        #endregion service methods

        #region handler

        private async void StartAgentHandler(StartAgentMessage message)
        {
            // Both handlers are async void aggregator callbacks that reuse the same methods the
            // view calls.
            await StartService();
        }

        private async void StopAgentHandler(StopAgentMessage message)
        {
            await StopService();
        }

        #endregion handler

        #region private methods

        /// <summary>
        /// Invio del messaggio da mostrare nella view log
        /// </summary>
        /// <param name="msg"> messaggio da mostrare </param>
        /// <param name="type"> tipo di messaggio /livello </param>
        private void AddMessaggeToLogView(string msg, TypeMessage type)
        {
            // Every log line is stamped with the local time when it is published.
            _eventAgg.SendMessage(new AddLogMessage { Type = type, Message = msg, Date = DateTime.Now });
        }

        private void SendAgentInfo(string info, int index)
        {
            _eventAgg.SendMessage(new ChangeInfoAgentMessage { Info = info, Index = index });
        }

        #endregion private methods

        #region collaudo methods

        private Regex _regex = new Regex("report_submission_index_([0-9]{21}).xml");

        private string _fileTest = string.Empty;

        private string _pathFolderOut02Client = string.Empty;

        private DateTime _maxStartTimeForCollaudo = DateTime.MaxValue;

        private void CheckCollaudo()
        {
            // Button caption for the selected agent. It is rebuilt on every selection.
            BtnNameCollaudo = $"Start Collaudo Fatture standard (invio e ricezione da SDI) per \"{Header}\"";

            // Serve solo la prima volta per inizializzare
            if (!_startTimesForCollaudo.ContainsKey(Header))
            {
                // The first visit for a header creates a Waiting entry with StartTime at
                // DateTime.MaxValue and no folder, and shows the full 30-minute countdown.
                CollaudoParameters tmp = new CollaudoParameters();
                tmp.StartTime = DateTime.MaxValue;
                tmp.Status = CollaudoStates.Waiting;
                tmp.PathFolderOut02Client = string.Empty;

                _startTimesForCollaudo.Add(Header, tmp);
                ValueCollaudoCountDown = _maxDurationCollaudoCountDown;
            }
            else
            {
                // For a running test, the display gets the remaining time, as the one-second
                // countdown tick does.
                if (_startTimesForCollaudo[Header].Status == CollaudoStates.Running)
                    ValueCollaudoCountDown = _maxDurationCollaudoCountDown - (DateTime.Now - _startTimesForCollaudo[Header].StartTime);
                else
                    ValueCollaudoCountDown = TimeSpan.Zero;
            }

            // In theory I can do the collaudo also when the agent is stopped,
            // because I can make files to be grabbed and collaudoed when needed
            // but I think is useless.

            IsEnabledCollaudo = !IsEnabledAutomaticRegistration
                 && StatusService == "Running";

            // The dictionary entry always exists at this point, so the indexer cannot miss.
            StatusCollaudo = (int)_startTimesForCollaudo[Header].Status;
        }

        /// <summary>
        /// Start the collaudo: Set params for counters , generate file and start check
        /// </summary>
        public void StartCollaudo()
        {
            // Needs CheckCollaudo to have created the entry for Header first, otherwise the
            // dictionary indexer throws KeyNotFoundException.
            string msg = $"Start Collaudo";
            Log.Information(msg);
            AddMessaggeToLogView(msg, TypeMessage.Information);

            _startTimesForCollaudo[Header].StartTime = DateTime.Now;
            _startTimesForCollaudo[Header].Status = CollaudoStates.Running;
            // Captures the output folder at start, so later edits or a switch to another agent do
            // not change the folder this test polls.
            _startTimesForCollaudo[Header].PathFolderOut02Client = FolderOut02Client;

            // RESET BOTH the COUNTERS: the CountDown and the other(Value)
            ValueCollaudoCountDown = _maxDurationCollaudoCountDown;
            StartCollaudoCountDown();

            // The sample file goes into the current FolderIn01Client. The check timer then looks
            // for its report in the folder captured above.
            GenerateCollaudoFileForClient(Header);
            StartCollaudoCheck();
        }

        /// <summary>
        /// Start timer collaudo count down test
        /// </summary>
        private void StartCollaudoCountDown()
        {
            _timerCollaudoCountDown.Tick += _timerCollaudoCountDown_Tick;
            // One-second ticks drive the visible countdown and the 30-minute expiry.
            _timerCollaudoCountDown.Interval = new TimeSpan(0, 0, 1); // 1 sec
            StatusCollaudo = (int)CollaudoStates.Running;
            _timerCollaudoCountDown.Start();
        }

        /// <summary>
        /// Start timer collaudo check test
        /// </summary>
        private void StartCollaudoCheck()
        {
            _timerCollaudoCheck.Tick += _timerCollaudoCheck_Tick;
            // Ten-second ticks poll every running test's output folder for a report.
            _timerCollaudoCheck.Interval = _maxIntervalCollaudoCheck; // hard coded every 10 seconds
            string msg = $"..............start checking \"report_submission_index\" xml file in folder {FolderOut02Client}";
            Log.Information(msg);

            AddMessaggeToLogView(msg, TypeMessage.Information);

            _timerCollaudoCheck.Start();
        }

        /// <summary>
        /// Polls every non-waiting entry, turning a decided report into OK or Error, then refreshes
        /// StatusCollaudo for the selected Header.
        /// </summary>
        private void _timerCollaudoCheck_Tick(object sender, EventArgs e)
        {
            foreach (KeyValuePair<string, CollaudoParameters> folder in _startTimesForCollaudo)
            {
                // I will check only folders in StartCollaudo state
                if (folder.Value.Status == CollaudoStates.Waiting)
                    continue;

                // and I will de-activate a folder in Error state
                if (folder.Value.Status == CollaudoStates.Error && folder.Value.StartTime != DateTime.MaxValue)
                {
                    // The first tick after an Error sets StartTime to DateTime.MaxValue. Later
                    // ticks still call the check, but no report timestamp can reach that start
                    // time, so the entry stays in Error.
                    folder.Value.StartTime = DateTime.MaxValue;
                    continue;
                }

                // OK entries are not skipped: they are checked again on each tick with their
                // original start time, and a later decided report can change their state.
                int res = CheckCollaudoResult(folder.Key, folder.Value.PathFolderOut02Client, folder.Value.StartTime);

                // 0 means the expected rejection text was found and 1 means another text was
                // found. -1, no matching report yet, leaves the state as it was.
                if (res == 0)
                {
                    folder.Value.Status = CollaudoStates.OK;
                }
                else if (res == 1)
                {
                    folder.Value.Status = CollaudoStates.Error;
                }
            }

            // -1 tells the view that the selected agent has no collaudo entry.
            if (_startTimesForCollaudo.Keys.Contains(Header))
                StatusCollaudo = (int)_startTimesForCollaudo[Header].Status;
            else
                StatusCollaudo = -1;
        }

        private void _timerCollaudoCountDown_Tick(object sender, EventArgs e)
        {
            // Only running entries advance. An expired test becomes Error here, independent of the
            // file check.
            foreach (KeyValuePair<string, CollaudoParameters> folder in _startTimesForCollaudo)
            {
                // I will check only folders in StartCollaudo state
                if (folder.Value.Status == CollaudoStates.Running)
                {
                    TimeSpan ellapsed = DateTime.Now - folder.Value.StartTime;

                    // Expiry is strictly greater than 30 minutes. For example, an elapsed time of
                    // 30:01 marks the entry Error.
                    if (ellapsed > _maxDurationCollaudoCountDown)
                    {
                        // no file check available:set state as KO
                        folder.Value.Status = CollaudoStates.Error;
                        string msg = $"..............check COLLAUDO: KO error \"expired time\" ";
                        Log.Information(msg);
                        AddMessaggeToLogView(msg, TypeMessage.Information);
                    }

                    // The display is updated in the same pass, so an expired test shows a small
                    // negative remainder, such as -00:00:01, once before it stops updating.
                    if (folder.Key == Header)
                        ValueCollaudoCountDown = _maxDurationCollaudoCountDown - ellapsed;
                }
            }
        }

        private void GenerateCollaudoFileForClient(string header)
        {
            string resourceFileName = $"fattura_collaudo_scarto.xml";
            string res = GetResourceTextFile(resourceFileName);
            // The name, with spaces removed from the header, must match what CheckXmlReportPath
            // looks for in the report's File/Path.
            string fileName = $"fattura_collaudo_scarto_{header.Replace(" ", "")}.xml";
            string pathFolderIn01Client = Path.Combine(FolderIn01Client, fileName);
            string msg = $"..............copying file \"{resourceFileName}\" in folder {pathFolderIn01Client}";
            Log.Information(msg);

            AddMessaggeToLogView(msg, TypeMessage.Information);

            // Overwrites any earlier copy with the same name in the input folder.
            File.WriteAllText(pathFolderIn01Client, res);
        }

        private string GetResourceTextFile(string fileName)
        {
            string result = string.Empty;

            /*
             * Devo mettere Copy always su Solution, sennò mi manda messaggio Null Exception
             */
            using (Stream stream = this.GetType().Assembly.
                       GetManifestResourceStream("AgentsDashboard.Files." + fileName))
            {
                // GetManifestResourceStream returns null when no resource has that name, and
                // constructing a StreamReader on null throws ArgumentNullException.
                using (StreamReader sr = new StreamReader(stream))
                {
                    result = sr.ReadToEnd();
                }
            }

            return result;
        }

        private List<string> GetFilesToCheck(string pathFolder, DateTime startDate)
        {
            List<string> files = new List<string>();
            string filter = $"report_submission_index_*.xml";
            // Directory.GetFiles throws if the folder does not exist, and that exception reaches
            // the timer tick.
            List<string> fileEntries = Directory.GetFiles(pathFolder, filter).ToList();
            Regex regex = new Regex("report_submission_index_([0-9]{21}).xml");

            foreach (string fileName in fileEntries)
            {
                Match g = regex.Match(fileName);
                if (g.Success)
                {
                    GroupCollection stampGroups = g.Groups;
                    // The 21 digits split as 4 year, 2 month, 2 day, 2 hour, 2 minute, 2 second
                    // and 7 fraction digits. ParseExact throws FormatException if they do not form
                    // a valid date.
                    DateTime creationTime = DateTime.ParseExact(stampGroups[1].Value, "yyyyMMddHHmmssfffffff", System.Globalization.CultureInfo.InvariantCulture);
                    // Reports stamped before the test started are ignored, so leftovers from
                    // earlier runs cannot decide this one.
                    if (creationTime >= startDate)
                        files.Add(fileName);
                }
            }

            return files;
        }

        /// <summary>
        /// leggo i risultati del file report_submission_index_NNNNNNNNNNNNNNNNNNNNN.xml
        /// </summary>
        /// <param name="fileName">"report_submission_index_NNNNNNNNNNNNNNNNNNNNN.xml" </param>
        /// <returns>0: OK, 1: KO -1: not found </returns>
        private int CheckXmlReportPath(string fileName, string header)
        {
            // desired value for testing
            int res = -1;

            // Built with the same rule as GenerateCollaudoFileForClient, so only the report for
            // this agent's sample file is considered.
            string nFile = $"fattura_collaudo_scarto_{header.Replace(" ", "")}.xml";
            /* esempio di errore
<FileGroup>
<File>
 <Path>fattura_collaudo_scarto_{header}.xml</Path>
</File>
<FileGroupInfo>
 <FileType>normal</FileType>
<LocalTime>20211213090813352</LocalTime>
 <DataType>xml</DataType>
</FileGroupInfo >
<MoreInfo>
 <Result>
  <ReturnString>KO</ReturnString>
  <ReturnErr>FPR12 CodMit: 00000000000 CodDest: HNX0L9X NumDoc: COLLAUDO Errore: Paese trasmittente non valido, Tipo documento non valido, Tipo Documento TD non trovato</ReturnErr>
 </Result>
</MoreInfo>
</FileGroup>
             */
            string expectedValueType = "KO";
            string expectedValueContent =
                "FPR12 CodMit: 00000000000 CodDest: HNX0L9X NumDoc: COLLAUDO Errore: Paese trasmittente non valido, Tipo documento non valido, Tipo Documento TD non trovato";

            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, external DTDs and entities in the report are not fetched while
            // loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileName);

            XmlNodeList nodes = xmlDoc.GetElementsByTagName("FileGroup");

            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode fileNameValue = nodes[i].SelectSingleNode("File/Path"); //ommit node name in case:FileGroup.Path
                XmlNode valueType = nodes[i].SelectSingleNode("MoreInfo/Result/ReturnString");
                XmlNode valueContent = nodes[i].SelectSingleNode("MoreInfo/Result/ReturnErr");

                // The first FileGroup whose path equals the expected name decides the result.
                // Groups for other files are passed over.
                if (fileNameValue.InnerText == nFile)
                {
                    // Only the ReturnErr text is compared: finding the expected rejection message
                    // counts as OK, and any other message counts as KO.
                    if (valueContent.InnerText.Contains(expectedValueContent))
                    {
                        string msg = $"..............check COLLAUDO: OK \"{valueContent.InnerText}\" ";
                        Log.Information(msg);
                        string msg1 = $"..............check COLLAUDO: OK";

                        AddMessaggeToLogView(msg1, TypeMessage.Information);
                        res = 0;
                    }
                    else
                    {
                        string msg = $"..............check COLLAUDO: KO error \"{valueContent.InnerText}\" ";
                        Log.Information(msg);

                        AddMessaggeToLogView(msg, TypeMessage.Information);
                        res = 1;
                    }
                    break;
                }
            }

            return res;
        }

        // in out sia filename che xml che parolachiave del collaudo per file report_submission_index_NNNNNNNNNNNNNNNNNNNNN.xml

        /// <summary>
        /// Checks the report files in output folder 02 for the collaudo result of the given agent
        /// </summary>
        /// <param name="header"></param>
        /// <param name="pathFolderOut02Client"></param>
        /// <param name="startTime"></param>
        /// <returns></returns>
        private int CheckCollaudoResult(string header, string pathFolderOut02Client, DateTime startTime)
        {
            // Returns the result of the first report that mentions this agent's file, in GetFiles
            // order. -1 when none does.
            int res = -1;
            // search for file report_submission_index*.xml in FolderOut02

            List<string> fileEntries = GetFilesToCheck(pathFolderOut02Client, startTime);

            // take the first file, then check it and delete it
            foreach (var fileName in fileEntries)
            {
                // returns 0: OK, 1: KO or -1: not found
                int resToCheck = CheckXmlReportPath(fileName, header);

                // Reports that do not mention the file stay in the folder, and polling continues
                // on the next tick.
                if (resToCheck != -1)
                {
                    string msg = $".............. check completed file \"{fileName}\" for {header}";
                    Log.Information(msg);

                    AddMessaggeToLogView(msg, TypeMessage.Information);

                    msg = $"..............deleting file \"{fileName}\" for {header}";
                    Log.Information(msg);

                    AddMessaggeToLogView(msg, TypeMessage.Information);

                    // A decided report is deleted so later ticks do not read it again.
                    File.Delete(fileName);

                    res = resToCheck;
                    // only one file to be checked
                    break;
                }
            }

            return res;
        }

        #endregion collaudo methods

        #region event handler

        /// <summary>
        /// Refreshes the collaudo buttons for the selected agent with the same rule as
        /// CheckCollaudo.
        /// </summary>
        private void _timerCollaudoButtons_Tick(object sender, EventArgs e)
        {
            IsEnabledCollaudo = !IsEnabledAutomaticRegistration
                 && StatusService == "Running";

            // No entry means CheckCollaudo has not run for this header yet, so the start button is
            // left as it was.
            if (!_startTimesForCollaudo.ContainsKey(Header)) return;

            StatusCollaudo = (int)_startTimesForCollaudo[Header].Status;
            switch (_startTimesForCollaudo[Header].Status)
            {
                // A running test disables its start button. Any other state re-enables it when SDI
                // is on and all three SDI folders are set.
                case CollaudoStates.Running:
                    EnableCollaudoFattureStandardButton(false);
                    break;

                default:

                    EnableCollaudoFattureStandardButton(InvioRicezioneSdiEnable &&
                        !string.IsNullOrEmpty(FolderIn01Client) &&
                        !string.IsNullOrEmpty(FolderOut01Client) &&
                        !string.IsNullOrEmpty(FolderOut02Client)
                    );
                    break;
            }
        }

        private void EnableCollaudoFattureStandardButton(bool isEnabledStartCollaudo)
        {
            IsEnabledStartCollaudo = isEnabledStartCollaudo;
        }

        #endregion event handler

        private void _timerConfigurationFolders_Tick(object sender, EventArgs e)
        {
            // Same editing rule as UpdateButtonsStatus: folders are locked only while the service
            // status text is Running.
            IsEnabledEditingFolder = StatusService != "Running";
        }

        private FolderCheckResult CheckFoldersInternal()
        {
            // Builds the check input from the current properties, with enable flags and with empty
            // paths for disabled features, plus the standard folders under their app-settings
            // keys.
            return AgentRegisterService.CheckFolders(
                new AgentConfig
                {
                    InvioRicezioneSdiEnable = InvioRicezioneSdiEnable,
                    FolderIn = InvioRicezioneSdiEnable ? FolderIn01Client : string.Empty,
                    FolderOut1 = InvioRicezioneSdiEnable ? FolderOut01Client : string.Empty,
                    FolderOut2 = InvioRicezioneSdiEnable ? FolderOut02Client : string.Empty,

                    NoSDIEnable = NoSdiEnable,
                    FolderInNoSdi = NoSdiEnable ? FolderInNoSDI : string.Empty,

                    PassiveCassettoFiscaleEnable = PassiveCassettoFiscaleEnable,
                    FolderInPassiveCassettoFiscale = PassiveCassettoFiscaleEnable ? FolderInPassiveCassettoFiscale : string.Empty,

                    OrdiniNSOEnable = OrdiniNSOEnable,
                    FolderInOrdiniNSO = OrdiniNSOEnable ? FolderInOrdiniNSO : string.Empty,

                    ErpPackEnable = ErpPackEnable,
                    FolderInErpPack = ErpPackEnable ? FolderInErpPack : string.Empty,
                    FolderOut1ErpPack = ErpPackEnable ? FolderOut1ErpPack : string.Empty,
                    FolderOut2ErpPack = ErpPackEnable ? FolderOut2ErpPack : string.Empty,

                    DocAnalogiciEnable = DocAnalogiciEnable,
                    FolderInDocAnalogici = DocAnalogiciEnable ? FolderInDocAnalogici : string.Empty
                },
                new NameValueCollection()
                {
                    { "StandardFolderInput01", FolderIn01Standard },
                    { "StandardFolderOutput01", FolderOut01Standard },
                    { "StandardFolderOutput02", FolderOut02Standard }
                }
            );
        }

        public FolderCheckResult CheckFolders()
        {
            // The shared check plus an error line in the log view when it fails.
            // UpdateButtonsStatus calls the internal version, which does not log.
            FolderCheckResult resultCheckFolders = CheckFoldersInternal();
            if (!resultCheckFolders.IsSuccess)
                AddMessaggeToLogView(resultCheckFolders.Message, TypeMessage.Error);
            return resultCheckFolders;
        }
        #endregion Configurator Tabs methods
    }
}
