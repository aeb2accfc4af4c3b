/*
 * Opens one subkey under HKEY_LOCAL_MACHINE and walks its value names looking for one that
 * Product.IsSame matches to ValuesToSearch and whose string data matches the rebranded
 * RequiredValue. Each outcome, whether a missing subkey, a match or no match, returns an Int32
 * flag read from EmbeddedDataReader at its own offset. The answer for each case therefore depends
 * on the loaded data and is not fixed in code.
 */
using System;
using Microsoft.Win32;
using App.Holders;
using Product = ProductInfo.Product;

namespace Updater
{
    public class RegistryFindLocalMachineValueCondition : ICondition
    {
        private string nameField;

        private string subKeyToSearchField;

        private string valuesToSearchField;

        private string requiredValueField;

        public RegistryFindLocalMachineValueCondition()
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
                // The second argument of OpenSubKey is the writable flag, taken from offset 100; a
                // missing subkey gives null.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(this.SubKeyToSearch, EmbeddedDataReader.ReadInt32(100) != 0);
                if (key == null)
                {
                    // A missing subkey answers with the flag at offset 104.
                    return EmbeddedDataReader.ReadInt32(104) != 0;
                }

                string[] valueNames = key.GetValueNames();
                
                for (int i = 0; i < valueNames.Length; i++)
                {
                    string valueName = valueNames[i];
                    
                    if (Product.IsSame(valueName, this.ValuesToSearch))
                    {
                        // Only REG_SZ values are compared; expandable or multi-string values with
                        // a matching name are skipped.
                        if (key.GetValueKind(valueName) == RegistryValueKind.String)
                        {
                            // The `as string` cast yields null for other data, and RequiredValue
                            // goes through Product.Rebrand before the comparison.
                            if (Product.IsSame((key.GetValue(valueName) as string), Product.Rebrand(this.RequiredValue)))
                            {
                                // The first match returns at once, and later value names are not
                                // examined.
                                return EmbeddedDataReader.ReadInt32(116) != 0;
                            }
                        }
                    }
                }
                // Reached when no value name matches, or when none of the matching names holds the
                // required string.
                return EmbeddedDataReader.ReadInt32(124) != 0;
            }
        }

        /// <summary>
        /// The subkey to search 
        /// </summary>
        public string SubKeyToSearch
        {
            get
            {
                return this.subKeyToSearchField;
            }
            set
            {
                this.subKeyToSearchField = value;
            }
        }

        /// <summary>
        /// The values within the subkey to search for 
        /// </summary>
        public string ValuesToSearch
        {
            get
            {
                return this.valuesToSearchField;
            }
            set
            {
                this.valuesToSearchField = value;
            }
        }

        /// <summary>
        /// Unlike the other properties, this one is compared only after Product.Rebrand.
        /// </summary>
        public string RequiredValue
        {
            get
            {
                return this.requiredValueField;
            }
            set
            {
                this.requiredValueField = value;
            }
        }
    }
}
