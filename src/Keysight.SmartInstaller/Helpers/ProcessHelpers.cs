using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Keysight.SmartInstaller.Helpers;

public static class ProcessHelpers
{
    private static readonly List<Process> Running = [];

    /// <summary>
    /// Runs a program, hands each line it prints (output and error) to <paramref name="handleOutput"/> and returns its exit code.
    /// <paramref name="runAsAdministration"/>: on Windows the installer itself runs elevated, and its children inherit that.
    /// </summary>
    public static int Exec(string fileName, string arguments, Action<string> handleOutput = null, Action<StreamWriter> handleInput = null,
        string workingDirectory = null, bool runAsAdministration = false)
    {
        return Exec(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = workingDirectory ?? "" }, handleOutput, handleInput);
    }

    public static int Exec(ProcessStartInfo startInfo, Action<string> handleOutput = null, Action<StreamWriter> handleInput = null)
    {
        startInfo.UseShellExecute = false;
        startInfo.CreateNoWindow = true;
        startInfo.RedirectStandardOutput = true;
        startInfo.RedirectStandardError = true;
        startInfo.RedirectStandardInput = handleInput != null;

        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) handleOutput?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) handleOutput?.Invoke(e.Data); };
        process.Start();
        lock (Running) Running.Add(process);
        try
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (handleInput != null)
            {
                handleInput(process.StandardInput);
                process.StandardInput.Close();
            }
            process.WaitForExit();
            return process.ExitCode;
        }
        finally
        {
            lock (Running) Running.Remove(process);
        }
    }

    /// <summary>
    /// Ends the processes started here that still run.
    /// </summary>
    public static void Abort()
    {
        lock (Running)
        {
            foreach (var process in Running)
            {
                try
                {
                    process.Kill(true);
                }
                catch (InvalidOperationException)
                {
                    // It ended by itself.
                }
            }
        }
    }
}
