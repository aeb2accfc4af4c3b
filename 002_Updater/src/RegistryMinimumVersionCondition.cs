/*
 * Reads a HKEY_LOCAL_MACHINE value through Scripting.GetRegLocalMachineValue, parses it as a
 * System.Version and compares its major, minor and build parts with MinimumRequiredVersion using
 * Product.CompareVersions. Both the comparison threshold and the expected outcome are Int32 values
 * from EmbeddedDataReader, so the code only fixes the shape of the test.
 */
using System;
using Microsoft.Win32;
using App.Holders;
using Product = ProductInfo.Product;

namespace Updater
{
    public class RegistryMinimumVersionCondition : ICondition
    {
        private string nameField;

        private string keyNameField;

        private string valueNameField;

        private Product.VersionNumber minimumRequiredVersionField;

        public RegistryMinimumVersionCondition()
        {
        }

        /// <summary>
        /// An optional friendly name that may be used in messages.
        /// </summary>
        public override string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        internal override bool IsSatisfied
        {
            get
            {
                // The default passed is null, and a null result answers with the flag at offset
                // 128.
                object value = Scripting.GetRegLocalMachineValue(this.KeyName, this.ValueName, null);

                if (value == null)
                {
                    return EmbeddedDataReader.ReadInt32(128) != 0;
                }
                // A non-string value becomes null through `as`, and new Version then throws, as it
                // does for malformed text. For "1.2" the Build part is -1.
                Version version = new Version(value as string);
                // Revision is dropped. The comparison result is tested as less than the Int32 at
                // offset 132.
                bool belowMinimum = Product.CompareVersions(new Product.VersionNumber(version.Major, version.Minor, version.Build), this.MinimumRequiredVersion) < EmbeddedDataReader.ReadInt32(132);
                // The bool becomes 0 or 1 and is matched against offset 136. If the compare gives
                // -1 and offset 132 holds 0, the bool is 1, and the condition passes only when
                // offset 136 also holds 1.
                return (belowMinimum ? 1 : 0) == EmbeddedDataReader.ReadInt32(136);
            }
        }

        /// <summary>
        /// The HKEY_LOCAL_MACHINE relative path to the key for which the existence will be queried 
        /// </summary>
        public string KeyName
        {
            get
            {
                return this.keyNameField;
            }
            set
            {
                this.keyNameField = value;
            }
        }

        /// <summary>
        /// The value that will be queried.
        /// </summary>
        public string ValueName
        {
            get
            {
                return this.valueNameField;
            }
            set
            {
                this.valueNameField = value;
            }
        }

        /// <summary>
        /// Only three parts of this value take part in the comparison.
        /// </summary>
        public Product.VersionNumber MinimumRequiredVersion
        {
            get
            {
                return this.minimumRequiredVersionField;
            }
            set
            {
                this.minimumRequiredVersionField = value;
            }
        }
    }
}
