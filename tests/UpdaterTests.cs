using System;
using System.IO;
using System.Linq;
using LoggerLibrary;
using Microsoft.Win32;
using UAC_Library;
using Updater;
using Xunit;
using Product = ProductInfo.Product;

namespace Tests
{
    public class UpdaterConditionTests : IDisposable
    {
        readonly string testKey = @"SOFTWARE\UpdaterTests\" + Guid.NewGuid().ToString("N");
        const string RestrictionsKey = @"Software\Policies\Microsoft\Internet Explorer\Restrictions";
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        readonly Guid productCode = Guid.NewGuid(), upgradeCode = Guid.NewGuid();

        public UpdaterConditionTests()
        {
            Stubs.WindowsApiStandIn.Load();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(testKey))
            {
                key.SetValue("Edition", "Pro");
                key.SetValue("Version", "2.5.1");
            }
        }

        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(testKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(RestrictionsKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey + productCode.ToString("B"), false);
            SubscriberInfo.Current = null;
            Strings.Version = null;
        }

        [Fact]
        public void RegistryConditionsTestKeysAndValues()
        {
            Assert.True(new RegistryRequiredKeyCondition { KeyName = testKey }.IsMet);
            Assert.False(new RegistryRequiredKeyCondition { KeyName = testKey + "Missing" }.IsMet);
            Assert.True(new RegistryRequiredKeyCondition { KeyName = testKey + "Missing", RequiredResult = false }.IsMet);

            Assert.True(new RegistryRequiredStringValueCondition { KeyName = testKey, ValueName = "Edition", RequiredValue = "PRO" }.IsMet);
            Assert.False(new RegistryRequiredStringValueCondition { KeyName = testKey, ValueName = "Edition", RequiredValue = "Home" }.IsMet);
            Assert.False(new RegistryRequiredStringValueCondition { KeyName = testKey, ValueName = "Missing", RequiredValue = "Pro" }.IsMet);

            Assert.True(new RegistryMinimumVersionCondition { KeyName = testKey, ValueName = "Version", MinimumRequiredVersion = new Product.VersionNumber(2, 5, 1) }.IsMet);
            Assert.False(new RegistryMinimumVersionCondition { KeyName = testKey, ValueName = "Version", MinimumRequiredVersion = new Product.VersionNumber(2, 6, 0) }.IsMet);
            Assert.False(new RegistryMinimumVersionCondition { KeyName = testKey, ValueName = "Missing", MinimumRequiredVersion = new Product.VersionNumber(1, 0, 0) }.IsMet);

            // Its results are embedded flags, which read 0 without the encrypted resource.
            Assert.False(new RegistryFindLocalMachineValueCondition { SubKeyToSearch = testKey, ValuesToSearch = "edition", RequiredValue = "pro" }.IsMet);
        }

        [Fact]
        public void HasINetExceptionsValueNeedsAnEmptyEarlierEntry()
        {
            var condition = new HasINetExceptionsValueCondition { ValuesToSearch = "Entry3", RequiredValue = "block" };
            Assert.False(condition.IsMet);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RestrictionsKey))
            {
                key.SetValue("NoEntry3", "Block");
                Assert.True(condition.IsMet);
                key.SetValue("NoEntry1", "taken");
                Assert.False(condition.IsMet);
                key.SetValue("NoEntry", "Block");
                Assert.False(new HasINetExceptionsValueCondition { ValuesToSearch = "Entry", RequiredValue = "block" }.IsMet);
            }
        }

        [Fact]
        public void ProductAndRebootConditionsReadTheUninstallEntries()
        {
            var product = new ProductCondition { ProductGUID = upgradeCode, TrueIfMissing = false };
            Assert.False(product.IsMet);
            Assert.True(new ProductCondition { ProductGUID = upgradeCode, TrueIfMissing = true }.IsMet);

            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UninstallKey + productCode.ToString("B")))
            {
                entry.SetValue("UpgradeCode", upgradeCode.ToString("B"));
                entry.SetValue("DisplayVersion", "4.1.0");
                Assert.False(product.IsMet);
                Assert.False(new RebootedSinceInstallCondition { ProductVersionGUID = productCode }.IsMet);

                entry.SetValue("InstallDate", "20261201");
                Assert.True(product.IsMet);
                // A hidden product counts as missing.
                entry.SetValue("SystemComponent", 1);
                Assert.False(product.IsMet);
                Assert.Equal(new DateTime(2026, 12, 1), UpdaterCore.ReadStateTimestamp(productCode));
            }
        }

        [Fact]
        public void RequiredFileConditionNeedsTheFileAtTheVersion()
        {
            string file = typeof(Logger).Assembly.Location; // file version 1.0.0.0
            Assert.True(new RequiredFileCondition { RequiredFilePath = file }.IsMet);
            Assert.True(new RequiredFileCondition { RequiredFilePath = file, RequiredVersion = new Product.VersionNumber(1, 0, 0) }.IsMet);
            Assert.False(new RequiredFileCondition { RequiredFilePath = file, RequiredVersion = new Product.VersionNumber(1, 1, 0) }.IsMet);
            Assert.False(new RequiredFileCondition { RequiredFilePath = file + ".missing" }.IsMet);
        }

        [Fact]
        public void OperatingSystemConditionTestsVersionAndServicePack()
        {
            Version os = Environment.OSVersion.Version;
            Assert.True(new OperatingSystemCondition { MinimumRequiredVersion = new Product.VersionNumber(os.Major, 0, 0), StrictRequiredServicePack = "None" }.IsMet);
            Assert.False(new OperatingSystemCondition { MinimumRequiredVersion = new Product.VersionNumber(os.Major + 1, 0, 0) }.IsMet);
            Assert.False(new OperatingSystemCondition { StrictRequiredServicePack = "Service Pack 1" }.IsMet);
        }

        [Fact]
        public void SubscriberAndPlayerConditionsNeedTheGlobalOptions()
        {
            var groups = new SubscriberGroupsCondition { RequiredGroups = "Silver, gold" };
            var subscription = new SubscriberSubscriptionCondition { RequiredSubscription = "S-100" };
            var account = new ValidAccountCondition();
            var player = new PlayerVersionCondition { RequiredVersion = "3.2.1" };

            // Without them, the embedded flags (0 here) decide.
            Assert.False(groups.IsMet || subscription.IsMet || account.IsMet || player.IsMet);

            SubscriberInfo.Current = new SubscriberInfo { groups = new[] { "Gold", "Staff" }, subscriptions = new[] { "S-100" } };
            Strings.Version = "3.2.1";
            Assert.True(groups.IsMet && subscription.IsMet && account.IsMet && player.IsMet);

            SubscriberInfo.Current = new SubscriberInfo { groups = new[] { "Bronze" }, subscriptions = new string[0] };
            Strings.Version = "3.2.0";
            Assert.False(groups.IsMet || subscription.IsMet || account.IsMet || player.IsMet);
        }

        [Fact]
        public void OrConditionNeedsOneSatisfiedMember()
        {
            var missing = new RegistryRequiredKeyCondition { KeyName = testKey + "Missing" };
            var present = new RegistryRequiredKeyCondition { KeyName = testKey, RequiredResult = false };

            Assert.False(new OrCondition().IsMet);
            Assert.False(new OrCondition { OrConditions = { missing } }.IsMet);
            // The members' own RequiredResult is not applied.
            Assert.True(new OrCondition { OrConditions = { missing, present } }.IsMet);
        }

        public class Rules
        {
            public Conditions Conditions;
            public string After;
        }

        static string Write(Rules rules)
        {
            var writer = new StringWriter();
            new System.Xml.Serialization.XmlSerializer(typeof(Rules)).Serialize(writer, rules);
            return writer.ToString();
        }

        static Rules Read(string xml)
        {
            return (Rules)new System.Xml.Serialization.XmlSerializer(typeof(Rules)).Deserialize(new StringReader(xml));
        }

        Rules SampleRules()
        {
            var rules = new Rules { Conditions = new Conditions(), After = "kept" };
            rules.Conditions.AllConditions.Add(new RegistryRequiredKeyCondition { Name = "inverted", KeyName = testKey, RequiredResult = false });
            rules.Conditions.AllConditions.Add(new OrCondition { OrConditions =
            {
                new RegistryRequiredKeyCondition { KeyName = testKey + "Missing" },
                new RegistryMinimumVersionCondition { KeyName = testKey, ValueName = "Version", MinimumRequiredVersion = new Product.VersionNumber(2, 0, 7) },
            } });
            return rules;
        }

        [Fact]
        public void ConditionsRoundTripThroughXml()
        {
            Rules rules = SampleRules();

            Rules read = Read(Write(rules));

            Assert.Equal("kept", read.After);
            Assert.Equal(rules.Conditions.AllConditions.Select(c => c.GetType()), read.Conditions.AllConditions.Select(c => c.GetType()));
            Assert.Equal(new[] { false, true }, read.Conditions.AllConditions.Select(c => c.IsMet));
            Assert.Equal("inverted", read.Conditions.AllConditions[0].Name);
            var or = (OrCondition)read.Conditions.AllConditions[1];
            Assert.Equal(new[] { typeof(RegistryRequiredKeyCondition), typeof(RegistryMinimumVersionCondition) }, or.OrConditions.Select(c => c.GetType()));
            Assert.Equal(7, ((RegistryMinimumVersionCondition)or.OrConditions[1]).MinimumRequiredVersion.Build);

            Assert.Equal("kept", Read(Write(new Rules { Conditions = new Conditions(), After = "kept" })).After);
        }

        [Fact]
        public void AConditionWhoseTypeDoesNotResolveIsSkippedOnRead()
        {
            string xml = Write(SampleRules()).Replace("Type=\"Updater.RegistryRequiredKeyCondition,", "Type=\"Updater.NoSuchCondition,");

            Rules read = Read(xml);

            Assert.Equal(typeof(OrCondition), read.Conditions.AllConditions.Single().GetType());
            Assert.Single(((OrCondition)read.Conditions.AllConditions[0]).OrConditions);
            Assert.Equal("kept", read.After);
        }
    }

    public class UACManagerTests
    {
        [Fact]
        public void ScheduleTaskRegistersTheLogonTaskThroughSchtasks()
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            string tasks = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", tasks);
            try
            {
                string exe = "\"" + typeof(UACManager).Assembly.Location + "\"";
                var logger = new Logger("UACManagerTests");

                UACManager.ScheduleTask(logger, UACManager.ScheduledTasksRunLevel.Highest, true);
                Assert.Equal(new[] { "Schedule=ONLOGON", "RunLevel=HIGHEST", "Command=" + exe + " --autoupdated" }, File.ReadAllLines(Path.Combine(tasks, "Updater")));

                UACManager.ScheduleTask(logger, UACManager.ScheduledTasksRunLevel.Highest, false);
                Assert.Equal("Command=" + exe, File.ReadAllLines(Path.Combine(tasks, "Updater"))[2]);

                Environment.SetEnvironmentVariable("SCHTASKS_DIR", "/proc/no-such-folder");
                var ex = Assert.Throws<InvalidOperationException>(() => UACManager.ScheduleTask(logger, UACManager.ScheduledTasksRunLevel.Highest, false));
                Assert.Contains("Access is denied", ex.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("SCHTASKS_DIR", null);
            }
        }
    }
}
