/*
 * Checks whether the running Windows version meets optional version and service-pack requirements.
 * IsSatisfied reads the version from the runtime and compares it with Product.CompareVersions.
 * Only when a service pack is required does it call GetServicePack, which fills OSVERSIONINFO
 * through the kernel32 GetVersionEx call.
 */
using System.Management;
using System.Runtime.InteropServices;
using Product = ProductInfo.Product;

namespace Updater
{
    public class OperatingSystemCondition : ICondition
    {
        public Product.VersionNumber MinimumRequiredVersion { get; set; }
        public Product.VersionNumber StrictRequiredversion { get; set; }
        public string StrictRequiredServicePack { get; set; }
 
        [DllImport("kernel32.Dll")]
        public static extern short GetVersionEx(ref OSVERSIONINFO o);

        #region Constructors

        public OperatingSystemCondition()
        {
        }


        #endregion constructors

        public override string Name { get; set; }

        /// <summary>
        /// The OS version is at least MinimumRequiredVersion, equals StrictRequiredversion and has
        /// the service pack StrictRequiredServicePack; each only when set.
        /// </summary>
        internal override bool IsSatisfied
        {
            get
            {
                System.Version os = System.Environment.OSVersion.Version;
                // Only major, minor and build are kept and the revision is dropped, so a version
                // such as 6.1.7601 is compared as three parts.
                var current = new Product.VersionNumber(os.Major, os.Minor, os.Build);
                // Each check is skipped while its property is null or empty, so a condition with
                // nothing set is satisfied.
                if (MinimumRequiredVersion != null && Product.CompareVersions(current, MinimumRequiredVersion) < 0)
                    return false;
                if (StrictRequiredversion != null && Product.CompareVersions(current, StrictRequiredversion) != 0)
                    return false;
                if (!string.IsNullOrEmpty(StrictRequiredServicePack) && !Product.IsSame(GetServicePack(), StrictRequiredServicePack))
                    return false;
                return true;
            }
        }


        public struct OSVERSIONINFO
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// The 128 characters match the fixed-size buffer that the native structure holds for
            /// the service pack text.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        } 

        public static string GetServicePack()
        {
            OSVERSIONINFO osvi = new OSVERSIONINFO();
            // The size field is set before the call so the API knows which structure layout it is
            // filling.
            osvi.dwOSVersionInfoSize    = Marshal.SizeOf(typeof(OSVERSIONINFO)); 
            GetVersionEx(ref osvi);
            // An empty service pack string becomes "None", so a required value of "None" can be
            // compared against a system that has no service pack.
            if (osvi.szCSDVersion == "")
                return "None";
            else
                return osvi.szCSDVersion;
        }


    }
}
