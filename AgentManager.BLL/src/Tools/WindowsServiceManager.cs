/*
 * Runs Windows service administration through static helpers: some launch the sc command-line
 * tool, whose path comes from InfoPCManager.GetSCCommandPath, and others use ServiceController or
 * a WMI query. Most methods report failure through a bool, null or empty-string result rather than
 * by throwing. Errors from exceptions and from nonzero sc exit codes are turned into text by
 * ExceptionFormatter and logged with Serilog, and most methods also publish them as AddLogMessage
 * through the EventAggregator singleton. RunProcessAsync returns only an exit code under a
 * cancellation timeout, while RunProcess also captures standard output in a ResultProcess so
 * GetDisplayName and GetDescription can parse it with regular expressions. CheckStartTypeService
 * depends on GetStartType renaming the WMI value "Auto" to "Automatic" so that Enum.Parse yields a
 * ServiceStartMode.
 */
using RunProcessAsTask;
using Serilog;
using System;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace AgentManager.BLL.Tools
{
    using AgentManager.BLL.EventAggregator;

    /// <summary>
    /// Holds no fields, so calls share no state beyond the static logger and the EventAggregator
    /// instance. Each method builds its own ServiceController, process or WMI searcher and disposes
    /// it.
    /// </summary>
    public static class WindowsServiceManager
    {
        /// <summary>
        /// Returns false when sc create exits with a nonzero code or anything throws. A timed-out
        /// create comes back from RunProcessAsync as -1, so it also counts as a failure.
        /// </summary>
        public static async Task<bool> RegisterService(string serviceName, string executablePath, string displayName, string description, string accountName, string password)
        {
            string msg = string.Format("Register service \"{0}\"", serviceName);
            Log.Information(msg);
            EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });

            bool result = true;

            try
            {
                // obj= and password= are added unless both values are null or empty. For example,
                // account "svc" with an empty password gives !(false && true) = true, so the long
                // form is built with password= "". The space after each "=" is the form sc
                // expects, and the quotes keep paths containing spaces as one argument.
                string cmd = !(string.IsNullOrEmpty(accountName) && string.IsNullOrEmpty(password)) ?
                            string.Format("create {0} binPath= \"{1}\" DisplayName= \"{2}\" obj= \"{3}\" password= \"{4}\"", serviceName, executablePath, displayName, accountName, password)
                            :
                            string.Format("create {0} binPath= \"{1}\" DisplayName= \"{2}\"", serviceName, executablePath, displayName);

                // Only the exit code is available here, because RunProcessAsync does not capture
                // sc output.
                int exitCode = await RunProcessAsync(cmd, TimeSpan.FromSeconds(3));
                if (exitCode != 0)
                {
                    msg = ExceptionFormatter.LogSystemError(exitCode, string.Format("Impossible RegisterService \"{0}\"", serviceName));
                    Log.Error(msg);
                    // For exit code 1057 the account name is also logged, but the password never
                    // is.
                    if (exitCode == 1057)
                        Log.Information("User: " + accountName);
                    EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    result = false;
                }
                else
                {
                    // The description gets the create's timeout; its exit code is not checked, so a
                    // failure here does not change the result.
                    await RunProcessAsync(string.Format("description {0} \"{1}\"", serviceName, description), TimeSpan.FromSeconds(3));
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, string.Format("Unable register service \"{0}\"", serviceName));
                Log.Error(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Removes the service with sc delete. Returns false on a nonzero exit code, on a timeout
        /// (-1) or on any exception. Exit code 1060 is not treated specially here, so a missing
        /// service gives false.
        /// </summary>
        public static async Task<bool> UnRegisterService(string serviceName)
        {
            string msg = string.Format("UnRegisterService \"{0}\"", serviceName);
            Log.Information(msg);
            EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });

            bool result = true;
            try
            {
                // This fixed pause comes before the delete. Any awaiting caller therefore waits at
                // least 10 seconds, plus up to the 3-second sc timeout.
                await Task.Delay(10000);

                int exitCode = await RunProcessAsync(string.Format("delete {0}", serviceName), TimeSpan.FromSeconds(3));
                if (exitCode != 0)
                {
                    msg = ExceptionFormatter.LogSystemError(exitCode, string.Format("Unable unregister service \"{0}\"", serviceName));
                    Log.Error(msg);
                    EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    result = false;
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, string.Format("Unable unregister service \"{0}\"", serviceName));
                Log.Error(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Runs sc with standard output redirected and returns its exit code together with the full
        /// output text. The method has no await, so the whole body, including the sleep, runs
        /// synchronously on the caller's thread before the task is returned.
        /// </summary>
        public static async Task<ResultProcess> RunProcess(string arguments, TimeSpan timeout)
        {
            // Gets a new instance of ProcessStartInfo
            // and filename parameter is set to supplied value
            // in argument to the function.
            string scPath = InfoPCManager.GetSCCommandPath();
            ProcessStartInfo info = new ProcessStartInfo(scPath);
            info.Arguments = arguments; // Passing the arguments.
            info.WindowStyle = ProcessWindowStyle.Hidden;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;

            // Process.Start() function is used here to execute the
            // process with the parameters supplied in argument.
            Process processResult = Process.Start(info);

            // The timeout is a fixed wait rather than a limit: the read below still waits for sc
            // to finish, however long that takes. GetDisplayName passes zero and GetDescription
            // one second.
            Thread.Sleep(timeout);

            // Output is read to the end before WaitForExit. This keeps sc from stalling on a full
            // pipe when it writes more than the buffer holds.
            string output = processResult.StandardOutput.ReadToEnd();
            processResult.WaitForExit();

            // ExitCode is read once the output stream has closed and the process has exited; the
            // process is then released.
            using (processResult)
                return new ResultProcess(processResult.ExitCode, output);
        }

        /// <summary>
        /// Processo asincrono con timeout.
        /// </summary>
        public static async Task<int> RunProcessAsync(string arguments, TimeSpan timeout)
        {
            // Standard output is not redirected here, so only the exit code is returned. The
            // register, unregister and start-type methods use this runner.
            string scPath = InfoPCManager.GetSCCommandPath();

            var processStartInfo = new ProcessStartInfo
            {
                FileName = scPath,
                Arguments = arguments
            };
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;

            try
            {
                // The token source cancels itself once the timeout elapses. The resulting
                // OperationCanceledException is handled below, and the caller receives -1 instead
                // of an exit code.
                using (var cancellationTokenSource = new CancellationTokenSource(timeout))
                {
                    ProcessResults processResults = await ProcessEx.RunAsync(processStartInfo, cancellationTokenSource.Token);

                    return processResults.ExitCode;
                }
            }
            catch (OperationCanceledException e)
            {
                // A timeout is written only to the console, not to Serilog or the EventAggregator.
                // Callers treat the -1 as a failure through their nonzero checks, and
                // UpdateStartType does too because -1 is not 1060.
                Console.WriteLine("Timeout of {0} hit while trying to run {1} {2}", timeout, scPath, arguments);
                return -1;
            }
        }

        /// <summary>
        /// Changes the start type with sc config, using the keyword from
        /// ConvertStartTypeServiceString. Exit code 1060 counts as success, so a service name that
        /// is not installed still returns true.
        /// </summary>
        public static async Task<bool> UpdateStartType(string serviceName, string startType)
        {
            string msg = string.Format("Update start type service \"{0}\"", serviceName);
            Log.Information(msg);
            EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });

            bool result = true;
            try
            {
                // Any start type other than "Automatic", "Manual" or "Disabled" becomes an empty
                // value, giving "start= " with nothing after it.
                int exitCode = await RunProcessAsync(string.Format("config {0} start= {1}", serviceName, ConvertStartTypeServiceString(startType)), TimeSpan.FromSeconds(3));
                //error 1060: The specified service does not exist as an installed service
                if (exitCode != 0 && exitCode != 1060)
                {
                    msg = ExceptionFormatter.LogSystemError(exitCode, string.Format("Unable update start type \"{0}\"", serviceName));
                    Log.Error(msg);
                    EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                    result = false;
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, string.Format("Unable update start type \"{0}\"", serviceName));
                Log.Error(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = false;
            }
            return result;
        }

        /// <summary>
        /// boot - Indica il driver che viene avviato dal programma di caricamento del sistema e risulta parte del Registro (accesso negato alla memoria fisica).
        /// system - Indica un driver che viene avviato da IoInitializeSystem() e risulta parte del Registro (accesso negato alla memoria fisica).
        ///auto - Indica un servizio che viene avviato automaticamente ad ogni riavvio (tramite il programma di caricamento del sistema per i driver, il Service Control Manager per i servizi).
        ///demand - Indica un servizio avviabile su richiesta (situazione preimpostata) (tramite IoStartNextPhase per i driver, il Service Control Manager per i servizi).
        ///disabled - Indica un servizio disabilitato che non può essere avviato.
        ///
        ///Se il valore di avvio di un driver è specificato come disabilitato (disabled), il driver rimarrà caricato in memoria, ma rimarrà in stato di stop. Per disabilitare un driver durante lo startup del kernel windows, la chiave andrà rimossa dal registro.
        /// </summary>
        /// <param name="startType"></param>
        /// <returns></returns>
        private static string ConvertStartTypeServiceString(string startType)
        {
            // Maps the ServiceStartMode names used by the UI to the sc keywords; other values
            // fall through to the empty default.
            switch (startType)
            {
                case "Automatic":
                    return "auto";
                case "Manual":
                    return "demand";
                case "Disabled":
                    return "disabled";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the current status, or null when reading Status throws, as it does for a name
        /// that is not installed. Failures go only to Serilog and not to the EventAggregator.
        /// </summary>
        public static ServiceControllerStatus? CheckService(string serviceName)
        {
            ServiceControllerStatus? result = null;
            // The using statement wraps the whole try/catch, so the controller is disposed after
            // the catch has run as well.
            using (ServiceController sc = new ServiceController(serviceName))
            try
            {
                result = sc.Status;
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, string.Format("(Unable check status service \"{0}\"", serviceName));
                Log.Error(msg);
            }
            return result;
        }

        /// <summary>
        /// Reads the start mode through WMI rather than through ServiceController. For example, WMI
        /// "Auto" becomes "Automatic" and parses to ServiceStartMode.Automatic, while "Manual" and
        /// "Disabled" parse as they are. An unknown service yields an empty string, Enum.Parse
        /// throws on it, and the result stays null.
        /// </summary>
        public static ServiceStartMode? CheckStartTypeService(string serviceName)
        {
            ServiceStartMode? result = null;
            using (ServiceController sc = new ServiceController(serviceName))
            try
            {
                string startType = GetStartType(serviceName);
                result = (ServiceStartMode)Enum.Parse(typeof(ServiceStartMode), startType);
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, string.Format("(Unable check status service \"{0}\"", serviceName));
                Log.Error(msg);
            }
            return result;
        }

        /// <summary>
        /// Runs sc getdisplayname and extracts the name from its output. Returns an empty string
        /// when sc fails, when anything throws, or when the pattern finds no match, because an
        /// unmatched group's Value is empty.
        /// </summary>
        public static async Task<string> GetDisplayName(string serviceName)
        {
            string msg = string.Format("GetDisplayName \"{0}\"", serviceName);
            Log.Information(msg);

            string result = string.Empty;
            try
            {
                // A zero timeout means RunProcess does not sleep and starts reading output at
                // once. Exit code 1060 falls through to the parsing branch instead of being logged
                // as an error.
                ResultProcess processResult = await RunProcess(string.Format("getdisplayname {0}", serviceName), TimeSpan.FromSeconds(0));
                if (processResult.exitCode != 0 && processResult.exitCode != 1060)
                {
                    msg = ExceptionFormatter.LogSystemError(processResult.exitCode, string.Format("Unable get display name \"{0}\"", serviceName));
                    Log.Error(msg);
                    EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                }
                else
                {
                    // Accepts either "Name" or "Nome" as the label. Because "." does not match a
                    // newline, group 2 holds the rest of that line only; for example "... Name =
                    // My Service\r" becomes "My Service" once Trim removes the trailing carriage
                    // return.
                    Regex reg = new Regex(".*(Name|Nome) = +(.*)");
                    Match match = reg.Match(processResult.StandardOutput);
                    result = match.Groups[2].Value.Trim();
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, string.Format("Unable get display name \"{0}\"", serviceName));
                Log.Error(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Same flow as GetDisplayName, but it runs sc qdescription with a one-second wait before
        /// the output is read.
        /// </summary>
        public static async Task<string> GetDescription(string serviceName)
        {
            string msg = string.Format("GetDescription \"{0}\"", serviceName);
            Log.Information(msg);

            string result = string.Empty;
            try
            {
                ResultProcess processResult = await RunProcess(string.Format("qdescription {0}", serviceName), TimeSpan.FromSeconds(1));
                if (processResult.exitCode != 0 && processResult.exitCode != 1060)
                {
                    msg = ExceptionFormatter.LogSystemError(processResult.exitCode, string.Format("Unable get description \"{0}\"", serviceName));
                    Log.Error(msg);
                    EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                }
                else
                {
                    // Matches "DESCRIPTION" or "DESCRIZIONE" followed by a colon and spaces. Only
                    // the first matching line is captured, so a description that spans several
                    // lines keeps just its first line.
                    Regex reg = new Regex(".*(DESCRIPTION|DESCRIZIONE): +(.*)");
                    Match match = reg.Match(processResult.StandardOutput);
                    result = match.Groups[2].Value.Trim();
                }
            }
            catch (Exception ex)
            {
                msg = ExceptionFormatter.LogException(ex, string.Format("Unable get description \"{0}\"", serviceName));
                Log.Error(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = string.Empty;
            }
            return result;
        }

        /// <summary>
        /// Reads StartMode for the named service from WMI Win32_Service. Returns an empty string
        /// when no row matches; if several rows came back, the loop would keep the last value.
        /// </summary>
        private static string GetStartType(string serviceName)
        {
            string result = string.Empty;
            // Backslashes are doubled before quotes are escaped so the WQL string literal stays
            // closed; for example a'b becomes a\'b. Reversing the order would double the backslash
            // added for the quote. A null name becomes an empty string.
            string escapedName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string query = string.Format("SELECT StartMode FROM Win32_Service WHERE Name = '{0}'", escapedName);
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            using (ManagementObjectCollection managementObjCollection = searcher.Get())
            foreach (ManagementObject managementObj in managementObjCollection)
            {
                result = managementObj["StartMode"].ToString();
            }

            // Only "Auto" is renamed, to match the ServiceStartMode member name. All other WMI
            // values are returned unchanged.
            if (result == "Auto")
                result = "Automatic";

            return result;
        }

        /// <summary>
        /// Starts the service, then waits up to timeoutMilliseconds (5 seconds by default) for the
        /// Running status. If Start throws, for instance on a service that is already running, or
        /// WaitForStatus times out, the exception is logged and published and the method returns
        /// false.
        /// </summary>
        public static bool StartService(string serviceName, int timeoutMilliseconds = 5*1000)
        {
            bool result = true;
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);

                string msg = string.Format("Service started \"{0}\"", serviceName);
                Log.Information(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, string.Format("Unable start service \"{0}\"", serviceName));
                Log.Error(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Mirrors StartService for stopping, but with a one-second default wait for the Stopped
        /// status.
        /// </summary>
        public static bool StopService(string serviceName, int timeoutMilliseconds = 1000)
        {
            bool result = true;
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                string msg = string.Format("Service stopped \"{0}\"", serviceName);
                Log.Information(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Information, Message = msg, Date = DateTime.Now });
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, string.Format("Unable stop service \"{0}\"", serviceName));
                Log.Error(msg);
                EventAggregator.GetInstance().SendMessage<AddLogMessage>(new AddLogMessage() { Type = TypeMessage.Error, Message = msg, Date = DateTime.Now });
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Pause and Continue log nothing on success. On failure they log only to Serilog and never
        /// publish to the EventAggregator.
        /// </summary>
        public static bool PauseService(string serviceName, int timeoutMilliseconds = 1000)
        {
            bool result = true;
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Pause();
                service.WaitForStatus(ServiceControllerStatus.Paused, timeout);
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, string.Format("Unable pause service \"{0}\"", serviceName));
                Log.Error(msg);
                result = false;
            }
            return result;
        }

        public static bool ContinueService(string serviceName, int timeoutMilliseconds = 1000)
        {
            bool result = true;
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Continue();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, string.Format("Unable continue service \"{0}\"", serviceName));
                Log.Error(msg);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Refresh reloads the cached property values of the controller created here, which is
        /// disposed right after. The result reports only whether that call threw.
        /// </summary>
        public static bool RefreshService(string serviceName)
        {
            bool result = true;
            using (ServiceController service = new ServiceController(serviceName))
            try
            {
                service.Refresh();
            }
            catch (Exception ex)
            {
                string msg = ExceptionFormatter.LogException(ex, string.Format("Unable refresh service \"{0}\"", serviceName));
                Log.Error(msg);
                result = false;
            }
            return result;
        }
    }

    /// <summary>
    /// Pairs an sc exit code with its captured standard output. RunProcess creates it, and
    /// GetDisplayName and GetDescription read both values.
    /// </summary>
    public class ResultProcess
    {
        public ResultProcess(int exitCode, string StandardOutput)
        {
            this.exitCode = exitCode;
            this.StandardOutput = StandardOutput;
        }
        public int exitCode { get; set; }
        public string StandardOutput { get; set; }
    }
}
