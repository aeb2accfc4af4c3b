using System;
using System.Diagnostics;
using System.Management;
using System.Xml.Serialization;
using Product = ProductInfo.Product;

namespace Updater
{
    /// <summary>
    /// A condition tests if client has rebooted since the last time the product was
    /// installed.
    /// </summary>
    public class RebootedSinceInstallCondition : ICondition
    {
        #region Name

        public override string Name { get; set; }

        #endregion

        #region Condition test

        /// <summary>
        /// TRUE if the operating system has rebooted after the last time the product was
        /// installed.
        /// </summary>
        /// <returns>Returns true if the condition is met</returns>
        internal override bool IsSatisfied
        {
            get
            {
                DateTime? lastInstall = UpdaterCore.ReadStateTimestamp(ProductVersionGUID);
                // Debug.Assert only fires in debug builds; in release a missing timestamp falls
                // through to the false result below.
                Debug.Assert(lastInstall != null, "We have an upgrade indicator, but we can't get the last install from the DB? :" + ProductVersionGUID.ToString());

                if (!lastInstall.HasValue)
                {
                    return false;
                }
                // Strictly later, so a boot at the same instant as the install does not count; a
                // boot time that cannot be read comes back as DateTime.MinValue and yields false.
                return GetLastBootUpTime() > lastInstall.Value;
            }
        }
        #endregion

        #region GUID

        /// <summary>
        /// The product version to test for.
        /// </summary>
        public Guid ProductVersionGUID { get; set; }
        #endregion

        /// <summary>
        /// This is a bit of a hack to avoid doing a lot of engineering work that is
        /// needed to make lastbootuptime more cheaply accessible.
        ///
        /// This adapted from http://stackoverflow.com/questions/4782902/get-system-last-restart-time-in-c-sharp
        /// 
        /// Returns DateTime.MinValue on error. 
        /// </summary>
        public static DateTime GetLastBootUpTime()
        {
            // The first Win32_OperatingSystem instance with a non-null LastBootUpTime wins; its
            // DMTF string is converted to a local DateTime.
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
            using (var results = searcher.Get())
            using (var systemInfos = results.GetEnumerator())
            {
                while (systemInfos.MoveNext())
                {
                    object bootTime;
                    using (var systemInfo = (ManagementObject)systemInfos.Current)
                        bootTime = systemInfo["LastBootUpTime"];
                    if (bootTime != null)
                    {
                        return ManagementDateTimeConverter.ToDateTime(bootTime.ToString());
                    }

                }
            }
            // Reached only when the enumeration ends without any instance reporting the property.
            return DateTime.MinValue;
        }
    }
}
