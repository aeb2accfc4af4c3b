using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ProductInfo
{
    /// <summary>
    /// An installed product, as its uninstall entry under HKEY_LOCAL_MACHINE records it.
    /// </summary>
    public class Product
    {
        internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        // Required texts name the product through this placeholder; Rebrand fills it in.
        const string BrandPlaceholder = "{Brand}";

        public Guid UpgradeUid { get; set; }

        /// <summary>
        /// A system component, which Programs and Features does not list.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Null when the entry records no version.
        /// </summary>
        public InstalledVersion InstalledProductVersion { get; set; }

        public class InstalledVersion
        {
            /// <summary>
            /// The entry records when the install finished.
            /// </summary>
            public bool IsInstalled { get; set; }
        }

        /// <summary>
        /// A major.minor.build version, written by XmlSerializer as a condition property.
        /// </summary>
        public class VersionNumber
        {
            public VersionNumber()
            {
            }

            public VersionNumber(int major, int minor, int build)
            {
                Major = major;
                Minor = minor;
                Build = build;
            }

            public int Major { get; set; }
            public int Minor { get; set; }
            public int Build { get; set; }
        }

        /// <summary>
        /// Negative when a is older than b, 0 when they are the same, positive when a is newer.
        /// </summary>
        public static int CompareVersions(VersionNumber a, VersionNumber b)
        {
            if (a.Major != b.Major)
                return a.Major.CompareTo(b.Major);
            if (a.Minor != b.Minor)
                return a.Minor.CompareTo(b.Minor);
            return a.Build.CompareTo(b.Build);
        }

        public static bool IsSame(string a, string b)
        {
            return String.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string Rebrand(string text)
        {
            return text.Replace(BrandPlaceholder, App.Metadata.Application.NAME);
        }

        public static IEnumerable<Product> GetAllProducts()
        {
            var products = new List<Product>();
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(UninstallKey))
            {
                if (uninstall == null)
                    return products;
                foreach (string entryName in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey entry = uninstall.OpenSubKey(entryName))
                    {
                        Guid upgradeUid;
                        if (entry == null || !Guid.TryParse(entry.GetValue("UpgradeCode") as string, out upgradeUid))
                            continue;
                        var product = new Product();
                        product.UpgradeUid = upgradeUid;
                        product.Hidden = Convert.ToInt32(entry.GetValue("SystemComponent", 0)) != 0;
                        if (entry.GetValue("DisplayVersion") != null)
                            product.InstalledProductVersion = new InstalledVersion { IsInstalled = entry.GetValue("InstallDate") != null };
                        products.Add(product);
                    }
                }
            }
            return products;
        }
    }
}
