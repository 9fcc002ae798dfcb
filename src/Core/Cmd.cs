using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Docker.Core.Di;

namespace Docker.Core
{
    [ImplementedBy(typeof(Cmd))]
    public interface ICmd
    {
        int Run(string file, string args);
        CmdResult Run(string file, string args, int timeoutMs);
    }

    public class CmdResult
    {
        public string Command { get; set; }
        public int ExitCode { get; set; }
        public string Output { get; set; }

        public override string ToString()
        {
            return $"{Command} exited with {ExitCode}: {Output}";
        }
    }

    /// <summary>
    /// Runs a program and waits for it.
    /// </summary>
    public class Cmd : ICmd
    {
        public int Run(string file, string args)
        {
            return Run(file, args, Timeout.Infinite).ExitCode;
        }

        /// <summary>
        /// Returns the finished run with its output; past the timeout the program is killed.
        /// </summary>
        public CmdResult Run(string file, string args, int timeoutMs)
        {
            var output = new StringBuilder();
            var process = new Process
            {
                StartInfo = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true }
            };
            DataReceivedEventHandler collect = (sender, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += collect;
            process.ErrorDataReceived += collect;
            using (process)
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (!process.WaitForExit(timeoutMs))
                {
                    process.Kill();
                    throw new TimeoutException($"{file} {args} did not finish within {timeoutMs} ms");
                }
                // Waits for the redirected streams to be read to their end.
                process.WaitForExit();
                return new CmdResult { Command = file + " " + args, ExitCode = process.ExitCode, Output = output.ToString() };
            }
        }
    }
}
