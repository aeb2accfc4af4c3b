using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using CommonServices;
using Stubs;
using Xunit;

namespace Tests
{
    public class BWThrottleTests
    {
        [Fact]
        public void RequestBandwidthWaitsUntilTheWindowsRateIsUnderTheLimit()
        {
            var throttle = new BWThrottle();
            throttle.BandwidthLimit_KBps = 100;
            throttle.NotifyBandwidthUsed(300);

            var watch = Stopwatch.StartNew();
            throttle.RequestBandwidth(10);

            // 300 KB stays over 100 KBps until the record is 3 s old.
            Assert.InRange(watch.Elapsed.TotalSeconds, 2.8, 10);
            Assert.InRange(throttle.CurrentBandwidth_KBps, 80, 100);
        }

        [Fact]
        public void SuggestedChunkSizeFollowsTheLimitOrTheCurrentRate()
        {
            var throttle = new BWThrottle();
            throttle.NotifyBandwidthUsed(100000);
            System.Threading.Thread.Sleep(200);
            Assert.Equal(Settings.MaxChunkSize, throttle.GetSuggestedChunkSize());

            throttle.BandwidthLimit_KBps = 100;
            Assert.Equal(100 * Settings.MaxChunkSize / Settings.MaxNetworkTransactionSizeInKB, throttle.GetSuggestedChunkSize());
        }

        [Fact]
        public void ANewLimitRaisesPropertyChangedOnce()
        {
            var throttle = new BWThrottle();
            var changed = new List<string>();
            throttle.PropertyChanged += name => changed.Add(name);

            throttle.BandwidthLimit_KBps = 50;
            throttle.BandwidthLimit_KBps = 50;

            Assert.Equal(new[] { "BandwidthLimit_KBps" }, changed);
        }
    }

    public class PlayerWebSvcTests : IDisposable
    {
        readonly PlayerWebServiceStub service = new PlayerWebServiceStub("player-service-data.json");

        public PlayerWebSvcTests()
        {
            service.Start(8732);
        }

        public void Dispose()
        {
            service.Stop();
        }

        [Fact]
        public void GetPlayerProgramsGivesTheUsersPrograms()
        {
            var programs = PlayerWebSvc.GetPlayerPrograms("player1", "secret");

            Assert.Equal(new[] { "101 Morning", "102 Evening" }, programs.Items.Select(p => p.id + " " + p.name));
            Assert.Equal(new DateTime(2027, 3, 1), programs.OfflineExpiryDate.ToUniversalTime());
            Assert.Equal(12, programs.ProgramVersion);
            Assert.Throws<WebException>(() => PlayerWebSvc.GetPlayerPrograms("player1", "wrong"));
        }

        [Fact]
        public void GeneratePlaylistFromServerOrdersAndCutsTheItems()
        {
            string json;
            var all = PlayerWebSvc.GeneratePlaylistFromServer(101, "player1", "secret", out json);
            Assert.True(all.Successful);
            Assert.Equal(new[] { "Coffee", "Station ID", "Sunrise", "Commute" }, all.PlaylistItems.Select(i => i.PlayableObject.name));
            Assert.StartsWith("callback(", json);

            var fourMinutes = PlayerWebSvc.GeneratePlaylistFromServer(101, "player1", "secret", out json, 4);
            Assert.Equal(new[] { "Coffee", "Station ID", "Sunrise" }, fourMinutes.PlaylistItems.Select(i => i.PlayableObject.name));

            var unknown = PlayerWebSvc.GeneratePlaylistFromServer(999, "player1", "secret", out json);
            Assert.False(unknown.Successful);
            Assert.Null(unknown.PlaylistItems);
        }

        [Fact]
        public void GetTemplateFromServerGivesTheProgramsTemplate()
        {
            var template = PlayerWebSvc.GetTemplateFromServer(101, "player1", "secret");
            Assert.True(template.Successful);
            Assert.Equal(new[] { "Upbeat", "Jingles" }, template.PlaylistItems.Select(i => i.GeneratableObject.name));
            Assert.Equal(140, template.PlaylistItems[0].GeneratableObject.bpm_max);

            Assert.Null(PlayerWebSvc.GetTemplateFromServer(999, "player1", "secret").PlaylistItems);
        }
    }

    public class UNCAccessTests
    {
        public UNCAccessTests()
        {
            WindowsApiStandIn.Load();
        }

        static string NewFolder(string mode)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Process.Start("chmod", mode + " " + dir).WaitForExit();
            return dir;
        }

        [Fact]
        public void CopyFileRunsAsTheOtherAccount()
        {
            string source = Path.Combine(NewFolder("755"), "source.txt");
            File.WriteAllText(source, "content");
            string open = NewFolder("777"), rootOnly = NewFolder("755");

            UNCAccess.CopyFile("nobody", "", "", source, Path.Combine(open, "copy.txt"));
            UNCAccess.CopyFile("nobody", "", "", source, Path.Combine(rootOnly, "copy.txt"));

            Assert.Equal("content", File.ReadAllText(Path.Combine(open, "copy.txt")));
            Assert.False(File.Exists(Path.Combine(rootOnly, "copy.txt")));
            // Back as root: a root-only folder takes the file again.
            File.Copy(source, Path.Combine(rootOnly, "copy.txt"));
        }

        [Fact]
        public void FileListingsWalkNestedFoldersWithEachFilter()
        {
            string top = NewFolder("755");
            Directory.CreateDirectory(Path.Combine(top, "a", "b"));
            foreach (string file in new[] { "one.txt", "two.log", "three.bin", "a/four.txt", "a/b/five.log" })
                File.WriteAllText(Path.Combine(top, file), "");
            var filters = new List<string> { "*.txt", "*.log" };

            var listing = UNCAccess.GetFileListing(top, filters, "nobody", "", "");
            Assert.Equal(new[] { "five.log", "four.txt", "one.txt", "two.log" }, listing.Select(f => f.Name).OrderBy(n => n));

            var access = new UNCAccess();
            access.Login("nobody", "", "");
            Assert.Throws<UNCAccessException>(() => access.Login("nobody", "", ""));
            Assert.Equal(new[] { "one.txt", "two.log" }, access.GetFileListing(top, filters, false).Select(f => f.Name).OrderBy(n => n));
            access.Logout();
        }

        [Fact]
        public void AnUnknownAccountThrowsItsErrorCode()
        {
            var ex = Assert.Throws<UNCAccessException>(() => new UNCAccess().Login("no-such-account", "x", ""));
            Assert.Equal("1326", ex.Message);
            Assert.Equal("The user name or password is incorrect.", UNCAccess.GetErrorMessage(1326));
            Assert.Throws<UNCAccessException>(() => UNCAccess.GetErrorMessage(5));
        }
    }
}
