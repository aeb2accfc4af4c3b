using System;
using System.Collections.Generic;
using System.Diagnostics;
using LoggerLibrary;
using System.Management;
using System.Runtime.InteropServices;

namespace UpdaterLibrary
{
    public static class Updater
    {
        private static Logger _logger;
        private static Dictionary<Process, OutputBuffer> processOutputs;

        private const int SW_HIDE = 0;
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMINIMIZED = 2;
        private const int SW_SHOWMAXIMIZED = 3;

        [DllImport("user32.dll", EntryPoint = "ShowWindowAsync")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        
        private sealed class OutputBuffer
        {
            public string OutputText = string.Empty;
            public string ErrorText = string.Empty;
        }
        
        static Updater()
        {
            processOutputs = new Dictionary<Process, OutputBuffer>();
        }

        public static void RunInstaller(string installCommand, string arguments, string workingDir,
            bool requiresElevation, out string error, out string output, out int exitCode, Logger logger)
        {
            _logger = logger;
            
            output = "";
            error = "";

            bool isDebug = false;
            
            #if DEBUG
            isDebug = true;
            #endif

            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(installCommand, arguments.Replace("{workingDirectory}", workingDir));
            process.StartInfo.WorkingDirectory = workingDir + System.IO.Path.DirectorySeparatorChar;
            // A debug build starts through the shell, which can't redirect.
            process.StartInfo.RedirectStandardOutput = !isDebug;
            process.StartInfo.RedirectStandardError = !isDebug;

            if (requiresElevation)
            {
                isDebug = true;
                process.StartInfo.Verb = "runas";
                process.StartInfo.RedirectStandardOutput = false;
                process.StartInfo.RedirectStandardError = false;
            }

            if (!isDebug)
            {
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.ErrorDialog = false;
            }

            process.StartInfo.UseShellExecute = isDebug;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;

            _logger.LogInformation($"Starting process: {process.StartInfo.FileName}, requires elevation: {requiresElevation}, arguments: {process.StartInfo.Arguments}");

            if (!isDebug)
            {
                processOutputs[process] = new OutputBuffer();

                // Capture output asynchronously
                process.OutputDataReceived += Handler_OutputDataReceived;
                process.ErrorDataReceived += Handler_ErrorDataReceived;
            }

            process.Start();

            try
            {
                if (!isDebug)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Failed to start reading output of the update process: {ex.Message}");
            }

            _logger.LogInformation($"Started update process, PID: {process.Id}");

            while (!process.WaitForExit((int)TimeSpan.FromMinutes(10).TotalMilliseconds))
            {
                _logger.LogInformation($"Timed-out while waiting for process to finish, PID: {process.Id}");
                bool killProcess = false;

                if (DateTime.Now > process.StartTime + TimeSpan.FromHours(1))
                {
                    killProcess = true;
                    error = error + "Process ran too long and will be killed.";
                    _logger.LogInformation(error);
                }
                else if (!requiresElevation)
                {
                    try
                    {
                        foreach (Process candidate in Process.GetProcesses())
                        {
                            if (candidate.Id != process.Id && !IsDescendantOf(process, candidate, 0))
                            {
                                continue;
                            }

                            if (candidate.MainWindowHandle != IntPtr.Zero)
                            {
                                _logger.LogInformation($"Debug/process window found, PID: {candidate.Id}, trying to make it visible");
                                ShowWindowAsync(candidate.MainWindowHandle, SW_SHOWNORMAL);
                                ShowWindowAsync(candidate.MainWindowHandle, SW_SHOWMINIMIZED);
                            }
                        }
                    }
                    catch
                    {
                        // Process may not exist or access denied
                    }
                }

                if (killProcess)
                {
                    foreach (Process candidate in Process.GetProcesses())
                    {
                        try
                        {
                            if (IsDescendantOf(process, candidate, 0))
                            {
                                _logger.LogInformation($"Killing descendant process, PID: {candidate.Id}");
                                candidate.Kill();
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogInformation($"Failed to kill process, PID: {candidate.Id}, {ex.Message}");
                        }
                    }

                    try
                    {
                        if (!process.HasExited)
                        {
                            _logger.LogInformation($"Process did not finish in time, killing it, PID: {process.Id}");
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogInformation($"Failed to kill process, PID: {process.Id}, {ex.Message}");
                    }

                    break;
                }
            }

            if (!isDebug)
            {
                // WaitForExit(timeout) returns before the redirected streams are read to the end;
                // the plain call waits for them.
                if (process.HasExited)
                    process.WaitForExit();
                output = output + processOutputs[process].OutputText;
                error = error + processOutputs[process].ErrorText;
                processOutputs.Remove(process);
            }

            if (process.HasExited)
            {
                exitCode = process.ExitCode;
            }
            else
            {
                exitCode = -999; // Indicate that the process did not exit as expected
            }
            process.Dispose();
            _logger.LogInformation($"Process finished with exit code: {exitCode}, error: {error}, output: {output}");
        }
        
        private static void Handler_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    OutputBuffer buffer = processOutputs[sender as Process];
                    buffer.OutputText += e.Data + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Failed to get output for process: {ex.Message}");
            }
        }

        private static void Handler_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            try
            {
                if (!String.IsNullOrEmpty(e.Data))
                {
                    OutputBuffer buffer = processOutputs[sender as Process];
                    buffer.ErrorText += e.Data + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                _logger.LogInformation($"Failed to get error for process: {ex.Message}");
            }
        }

        // Check if candidate is a descendant of ancestor
        private static bool IsDescendantOf(Process ancestor, Process candidate, int depth = 0)
        {
            try
            {
                using (ManagementObject candidateObject = new ManagementObject("win32_process.handle='" + candidate.Id + "'"))
                {
                    candidateObject.Get();
                    int parentId = Convert.ToInt32(candidateObject["ParentProcessId"]);
                    DateTime candidateStart = ManagementDateTimeConverter.ToDateTime((string)candidateObject["CreationDate"]);
                    Process parentProcess;

                    try
                    {
                        using (ManagementObject parentObject = new ManagementObject("win32_process.handle='" + parentId + "'"))
                        {
                            DateTime parentStart = ManagementDateTimeConverter.ToDateTime((string)parentObject["CreationDate"]);
                            if (candidateStart < parentStart)
                            {
                                // The parent ID was reused by a newer process
                                return false;
                            }
                        }
                    }
                    catch
                    {
                        return false;
                    }

                    parentProcess = Process.GetProcessById(parentId);
                    _logger.LogInformation($"IsDescendantOf: found parent process ID: {parentId}");

                    if (parentProcess.Id == 0)
                    {
                        return false;
                    }

                    if (candidateObject["Name"].ToString().ToLower() == "svchost.exe" ||
                        candidateObject["Name"].ToString().ToLower() == "explorer.exe")
                    {
                        return false;
                    }

                    if (string.Equals(candidate.ProcessName, "msiexec"))
                    {
                        if (candidate.StartTime > ancestor.StartTime)
                        {
                            return true;
                        }
                    }

                    // Check direct parent relationship
                    if (parentProcess.Id == ancestor.Id)
                    {
                        return true;
                    }

                    if (depth < 4) // check up to 4 generations to add "wiggle" room
                    {
                        // Recursively check further up the tree
                        return IsDescendantOf(ancestor, parentProcess, depth + 1);
                    }

                    return false;
                }
            }
            catch
            {
                // Process may not exist or access denied
                return false;
            }
        }

    }
}
