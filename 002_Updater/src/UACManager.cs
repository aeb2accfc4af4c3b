using System;
using System.Diagnostics;
using System.Reflection;
using LoggerLibrary;

namespace UAC_Library
{
    public static class UACManager
    {
        private const string TaskName = "Updater";

        public enum ScheduledTasksRunLevel
        {
            Limited,
            Highest,
        }

        /// <summary>
        /// Registers, or replaces, the logon task that starts this Updater at runLevel, through
        /// Windows' schtasks. With autoUpdated the task passes --autoupdated.
        /// </summary>
        public static void ScheduleTask(Logger logger, ScheduledTasksRunLevel runLevel, bool autoUpdated)
        {
            string command = "\"" + Assembly.GetExecutingAssembly().Location + "\"" + (autoUpdated ? " --autoupdated" : "");
            string arguments = string.Format("/Create /F /TN \"{0}\" /SC ONLOGON /RL {1} /TR \"{2}\"",
                TaskName, runLevel == ScheduledTasksRunLevel.Highest ? "HIGHEST" : "LIMITED", command.Replace("\"", "\\\""));

            var startInfo = new ProcessStartInfo("schtasks", arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process schtasks = Process.Start(startInfo))
            {
                // Error text is short, so reading it after the output cannot block.
                string output = schtasks.StandardOutput.ReadToEnd() + schtasks.StandardError.ReadToEnd();
                schtasks.WaitForExit();
                if (schtasks.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Format("schtasks failed ({0}): {1}", schtasks.ExitCode, output));
                }
            }
            logger.LogInformation(string.Format("Scheduled task {0} at run level {1}: {2}", TaskName, runLevel, command));
        }
    }
}
