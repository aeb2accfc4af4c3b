namespace Updater
{
    /// <summary>
    /// Trace output for when there is no UpdaterCore.Instance.
    /// </summary>
    public static class Module
    {
        public static void Trace(string message)
        {
            System.Diagnostics.Trace.WriteLine(message);
        }
    }

    public static class SysUtils
    {
        public static void FatalExit(int exitCode)
        {
            System.Environment.Exit(exitCode);
        }
    }
}
