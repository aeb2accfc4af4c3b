using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using LoggerLibrary;
using Stubs;
using Xunit;

// Impersonation switches the whole process on Mono, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class LoggerTests
    {
        static string LogPath(string appName)
        {
            return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Logs\\" + Environment.UserName), appName + "_Log.xml");
        }

        static Logger.LogEntryList ReadLog(string appName)
        {
            using (var reader = new StreamReader(LogPath(appName)))
                return (Logger.LogEntryList)new XmlSerializer(typeof(Logger.LogEntryList)).Deserialize(reader);
        }

        static string NewName()
        {
            return "Test" + Guid.NewGuid().ToString("N");
        }

        [Fact]
        public void EntriesAreWrittenToDiskAndReadBackByANewLogger()
        {
            string name = NewName();
            var first = new Logger(name);
            first.LogError("first", "with details");
            first.FlushToDisk();

            var second = new Logger(name);
            second.LogInformation("second");
            second.FlushToDisk();

            var log = ReadLog(name);
            Assert.Equal(new[] { "first", "second" }, log.Select(e => e.entry));
            Assert.Equal(Logger.LogType.Error, log[0].type);
            Assert.Equal("with details", log[0].details);
            Assert.Null(log[1].details);
        }

        [Fact]
        public void EntriesAboveTheLogLevelAreDropped()
        {
            string name = NewName();
            var logger = new Logger(name);
            logger.LogVerbose("verbose at information level");
            logger.LogInformation("information");
            logger.LogLevel = Logger.LogType.Error;
            logger.LogWarning("warning at error level");
            logger.LogError("error");
            logger.LogLevel = Logger.LogType.Verbose;
            logger.LogVerbose("verbose");
            logger.FlushToDisk();

            Assert.Equal(new[] { "information", "error", "verbose" }, ReadLog(name).Select(e => e.entry));
        }

        [Fact]
        public void DuplicatesPastFiveInAMinuteAreCompressed()
        {
            string name = NewName();
            var logger = new Logger(name);
            for (int i = 1; i <= 15; i++)
                logger.LogWarning("same");
            logger.FlushToDisk();

            var log = ReadLog(name);
            Assert.Equal(6, log.Count);
            Assert.Equal("Compressed 10 duplicate entries", log[5].details);
            Assert.All(log.Take(5), e => Assert.Null(e.details));
        }

        [Fact]
        public void FlushToDiskTrimsTheOldestEntriesOfAnOversizedLog()
        {
            string name = NewName();
            var logger = new Logger(name);
            for (int i = 0; i < 8; i++)
                logger.LogInformation("entry " + i, new string('x', 2000));
            logger.FlushToDisk();
            logger.FlushToDisk();
            // About 17 KB stays under the 100 KB default.
            Assert.Equal(8, ReadLog(name).Count);

            logger.LogSizeKB_Max = 10;
            logger.FlushToDisk();
            var log = ReadLog(name);
            Assert.InRange(log.Count, 2, 7);
            Assert.Equal("entry 7", log[log.Count - 2].entry);
            Assert.Equal(Constants.LogTrimTo, log.Last().entry);
            Assert.StartsWith("Trimmed_By_N_Entries=", log.Last().details);
        }

        [Fact]
        public void AnUnreadableLogFileIsDeletedAtStart()
        {
            string name = NewName();
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath(name)));
            File.WriteAllText(LogPath(name), "not a log");

            var logger = new Logger(name);

            Assert.False(File.Exists(LogPath(name)));
        }

        [Fact]
        public void TheTimerUploadsEntriesOfLoggersWithAnAccount()
        {
            var service = new LoggerServiceStub();
            service.Open("http://127.0.0.1:8731/LoggerService");
            try
            {
                Guid account = Guid.NewGuid();
                string name = NewName();
                var uploading = new Logger(name, true, account);
                uploading.LogWarning("uploaded");

                // For XmppService, "UE Error" entries are dropped before upload.
                File.Delete(LogPath(Constants.XmppService));
                var xmpp = new Logger(Constants.XmppService, true, account);
                var ueError = new SerializeDictionary.SerializableDictionary<string, string>();
                ueError.Add("Category", "UE Error 12");
                xmpp.LogError(ueError);
                xmpp.LogError("xmpp kept");

                string noAccountName = NewName();
                var noAccount = new Logger(noAccountName, true);
                noAccount.LogError("stays local");

                // The first push comes 60 s after construction, one entry a second; a busy thread
                // pool can hold it back a little.
                Thread.Sleep(TimeSpan.FromSeconds(60));
                LoggerServiceStub.ReceivedEntry[] received = null;
                for (int wait = 0; wait < 60; wait++)
                {
                    lock (service.Received)
                        received = service.Received.ToArray();
                    if (received.Any(r => r.AppName == name) && received.Any(r => r.AppName == Constants.XmppService))
                        break;
                    Thread.Sleep(1000);
                }
                // The log is written once the push is done.
                Thread.Sleep(3000);
                var uploaded = received.Single(r => r.AppName == name);
                Assert.Equal(account, uploaded.AccountID);
                Assert.Equal("Warning", uploaded.Type);
                Assert.Equal("uploaded", uploaded.Params[Constants.Entry]);
                Assert.DoesNotContain(ReadLog(name), e => e.entry == "uploaded");

                Assert.Equal(new[] { "xmpp kept" }, received.Where(r => r.AppName == Constants.XmppService).Select(r => r.Params[Constants.Entry]));
                Assert.DoesNotContain(ReadLog(Constants.XmppService), e => e.entry == "xmpp kept" || e.kvpParams.ContainsKey("Category"));

                Assert.DoesNotContain(received, r => r.AppName == noAccountName);
                Assert.Equal(new[] { "stays local" }, ReadLog(noAccountName).Select(e => e.entry));
            }
            finally
            {
                service.Close();
            }
        }
    }
}
