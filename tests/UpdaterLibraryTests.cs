using System.IO;
using LoggerLibrary;
using UpdaterLibrary;
using Xunit;

namespace Tests
{
    public class UpdaterLibraryTests
    {
        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void RunInstallerCapturesOutputErrorAndExitCodeInTheWorkingFolder()
        {
            string dir = NewFolder();
            string error, output;
            int exitCode;

            UpdaterLibrary.Updater.RunInstaller("/bin/sh", "-c \"pwd; echo arg={workingDirectory}; echo failed >&2; exit 3\"", dir, false,
                out error, out output, out exitCode, new Logger("UpdaterLibraryTests"));

            Assert.Equal(dir + "\narg=" + dir + "\n", output);
            Assert.Equal("failed\n", error);
            Assert.Equal(3, exitCode);
        }

        [Fact]
        public void RunInstallerWithElevationGivesTheExitCodeWithoutCapture()
        {
            string error, output;
            int exitCode;

            UpdaterLibrary.Updater.RunInstaller("/bin/sh", "-c \"echo hidden; exit 4\"", NewFolder(), true,
                out error, out output, out exitCode, new Logger("UpdaterLibraryTests"));

            Assert.Equal(4, exitCode);
            Assert.Equal("", output);
            Assert.Equal("", error);
        }
    }
}
