// Stand-in for the RunProcessAsTask package, which no registry serves here: only the members
// that WindowsServiceManager.RunProcessAsync calls, written from that caller.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace RunProcessAsTask
{
    /// <summary>
    /// Exit code of a process that ran to its end.
    /// </summary>
    public class ProcessResults
    {
        public ProcessResults(int exitCode)
        {
            ExitCode = exitCode;
        }

        public int ExitCode { get; }
    }

    public static class ProcessEx
    {
        /// <summary>
        /// Starts the process and completes with its exit code when it exits. When the token is
        /// cancelled first, the process is killed and the task ends cancelled.
        /// </summary>
        public static Task<ProcessResults> RunAsync(ProcessStartInfo processStartInfo, CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource<ProcessResults>();
            var process = new Process { StartInfo = processStartInfo, EnableRaisingEvents = true };
            process.Exited += (sender, e) =>
            {
                completion.TrySetResult(new ProcessResults(process.ExitCode));
                process.Dispose();
            };

            process.Start();

            cancellationToken.Register(() =>
            {
                if (completion.TrySetCanceled())
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // the process ended meanwhile
                    }
                }
            });

            return completion.Task;
        }
    }
}
