/*
 * Keeps one growing block of log text for binding. The constructor subscribes AddLogHandler to
 * AddLogMessage on the shared EventAggregator instance. Each message is then appended to
 * LogAutomaticRegistration as one timestamped, level-tagged line, and the property setter raises
 * the change notification.
 */
using AgentManager.BLL.EventAggregator;
using AgentManager.BLL.ViewModels;

namespace AgentsDashboard.ViewModels
{
    public class LoggerViewModel : BaseViewModel
    {
        #region EventAggregator

        private EventAggregator _eventAgg;

        #endregion

        #region Log

        string _logAutomaticRegistration;

        #endregion

        public LoggerViewModel()
        {
            _eventAgg = EventAggregator.GetInstance();
            // The handler is registered once per instance, so two LoggerViewModel objects would
            // each keep their own copy of the log.
            _eventAgg.RegisterHandler<AddLogMessage>(AddLogHandler);
        }
            
         
        /// <summary>
        /// Rebuilds the whole string on every message by formatting the old text plus one new line
        /// ending in CRLF, for example "[…] WARN: disk full". Message types other than the three
        /// handled cases add nothing.
        /// </summary>
        private void AddLogHandler(AddLogMessage obj)
        {
            // "HH" is the 24-hour clock, e.g. "05/03/24 21:15:02.123".
            string datefmt = "dd/MM/yy HH:mm:ss.fff";
            switch (obj.Type)
            {
                case TypeMessage.Information:
                    LogAutomaticRegistration = string.Format("{0}[{1}] {2}: {3}\r\n", LogAutomaticRegistration,
                                             obj.Date.ToString(datefmt), "INFO", obj.Message);
                    break;
                case TypeMessage.Warning:
                    LogAutomaticRegistration = string.Format("{0}[{1}] {2}: {3}\r\n", LogAutomaticRegistration,
                                         obj.Date.ToString(datefmt), "WARN", obj.Message);
                    break;
                case TypeMessage.Error:
                    LogAutomaticRegistration = string.Format("{0}[{1}] {2}: {3}\r\n", LogAutomaticRegistration,
                                             obj.Date.ToString(datefmt), "ERR", obj.Message);
                    break;
            }
        }

        #region BindingProperties

        /// <summary>
        /// The setter passes the literal property name to OnPropertyChanged, so renaming the
        /// property means changing that string too.
        /// </summary>
        public string LogAutomaticRegistration
        {
            get { return _logAutomaticRegistration; }
            set
            {
                _logAutomaticRegistration = value;
                OnPropertyChanged("LogAutomaticRegistration");
            }
        }

        #endregion
    }
}
