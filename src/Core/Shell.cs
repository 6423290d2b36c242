/*
 * Starts a program with its standard output and error redirected into one buffer, waits up to the
 * timeout, and returns the exit code together with the combined text. Both streams append to the
 * same StringBuilder through line events on other threads, so every append and the final read take
 * its lock. Sys builds a path inside the system directory instead of leaving the tool to the
 * search path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZeroDrag.Core
{
    // Runs a Windows tool hidden, without a shell, and collects what it prints.
    public static class Shell
    {
        public sealed class Result
        {
            public int Code;
            public string Output;
            public bool Ok => Code == 0;
        }

        public static string Sys(string exe) => Path.Combine(Environment.SystemDirectory, exe);

        // Kills the process at the timeout; its result then has code -1.
        public static Result Run(string exe, string args, int timeoutMs)
        {
            var output = new StringBuilder();
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var p = new Process { StartInfo = psi })
            {
                // A null Data marks the end of a stream and is skipped.
                DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                p.OutputDataReceived += add;
                p.ErrorDataReceived += add;
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs))
                {
                    // Kill can fail when the process exits in the meantime; the output gathered so
                    // far is still returned.
                    try { p.Kill(); } catch { }
                    lock (output) return new Result { Code = -1, Output = output.ToString() };
                }
                p.WaitForExit(); // lets the output readers finish
                lock (output) return new Result { Code = p.ExitCode, Output = output.ToString() };
            }
        }
    }
}
