using System.Management;
using System.Runtime.InteropServices;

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


        public struct OSVERSIONINFO
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            /// <summary>
            /// Marshaled as an inline fixed 128-character buffer, matching the native field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
        } 

        public static string GetServicePack()
        {
            OSVERSIONINFO osvi;
            osvi        = new OSVERSIONINFO();
            // Must be set before the call; GetVersionEx uses this size to tell which structure it
            // was given.
            osvi.dwOSVersionInfoSize    = Marshal.SizeOf(typeof(OSVERSIONINFO)); 
            short r = GetVersionEx(ref osvi);
            // No service pack installed yields an empty string, reported as "None".
            if (osvi.szCSDVersion == "")
                return "None";
            else
                return osvi.szCSDVersion;
        }


    }
}
