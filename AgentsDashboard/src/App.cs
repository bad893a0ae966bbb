using AgentManager.BLL.Tools;
using Serilog;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace AgentsDashboard
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ApplicationSetup();
            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private void ApplicationSetup()
        {
            string baseFolder = AppDomain.CurrentDomain.BaseDirectory;
            // The rolling file sink replaces the {Date} token with the current day, so each day
            // gets its own file under the Log folder.
            string logpath = String.Format("{0}\\Log\\AgentsDashboard-{1}.log", baseFolder, "{Date}");

            LoggerConfiguration loggerconf = new LoggerConfiguration();

            Log.Logger = loggerconf.MinimumLevel.Debug()
                .WriteTo.RollingFile(logpath)
                .CreateLogger();

            // Serilog internal errors go to the trace output; the logger stays open and the
            // logging call that met the error goes on.
            Serilog.Debugging.SelfLog.Enable(msg => { var message = $"SerilogInternalErrors\r\n{msg}"; System.Diagnostics.Trace.WriteLine(message); });
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            var message = ExceptionFormatter.LogException(e.Exception, "An unhandled exception just occurred");
            MessageBox.Show(message, "Exception", MessageBoxButton.OK, MessageBoxImage.Warning);
            LogUnhandledException(message);
            // Marking the exception handled stops the default WPF crash; the shutdown below then
            // closes the app once the message has been shown and written.
            e.Handled = true;
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Log the unhandled exeption.
        /// </summary>
        /// <param name="message"></param>
        void LogUnhandledException(string message)
        {
            // The file is opened in append mode, so earlier entries are kept; its folder is made
            // when it is missing.
            string logFile = @"c:\temp\AgentDashboard_UnhandledExceptions.log";
            Directory.CreateDirectory(Path.GetDirectoryName(logFile));
            using (var writer = new StreamWriter(logFile, true))
            {
                writer.WriteLine(message);
            }
        }
    }
}
