// STAND-IN for the product's update service, which starts installers for the updater with the
// rights they need. This one starts the file with its parameters in-process, waits for it to
// exit, and reports the result and the exit code.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Brarovo.Deployment.Update.Service
{
    internal static class UpdateServiceCaller
    {
        /// <summary>
        /// Whether the service took the request, and what running the file gave.
        /// </summary>
        public static Task<(bool success, RunApplicationResult lastResult)> TryInvokeAsync(string fileName, string arguments)
        {
            return Task.Run(() =>
            {
                try
                {
                    var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(fileName) };
                    using (var process = Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        return (true, new RunApplicationResult(process.ExitCode == 0
                                                                   ? RunApplicationResult.ExecuteApplicationResult.Success
                                                                   : RunApplicationResult.ExecuteApplicationResult.NonZeroExitCode,
                                                               process.ExitCode, null));
                    }
                }
                catch (Exception ex)
                {
                    return (true, new RunApplicationResult(RunApplicationResult.ExecuteApplicationResult.UnknownError, -1, ex));
                }
            });
        }
    }

    internal sealed class RunApplicationResult
    {
        public enum ExecuteApplicationResult
        {
            Success,
            NonZeroExitCode,
            UnknownError
        }

        public RunApplicationResult(ExecuteApplicationResult executionResult, int exitCode, Exception error)
        {
            ExecutionResult = executionResult;
            ExitCode = exitCode;
            Error = error;
        }

        public ExecuteApplicationResult ExecutionResult { get; }

        public int ExitCode { get; }

        public Exception Error { get; }
    }
}
