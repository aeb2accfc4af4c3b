/*
 * Passes when the HKEY_LOCAL_MACHINE value named ValueName under KeyName matches RequiredValue by
 * Product.IsSame. The value is read through Scripting.GetRegLocalMachineValue with a default
 * string from EmbeddedStringReader. A null read answers with the embedded flag at offset 96.
 */
using Microsoft.Win32;
using App.Holders;
using Product = ProductInfo.Product;

namespace Updater
{
    public class RegistryRequiredStringValueCondition : ICondition
    {
        private string nameField;

        private string keyNameField;

        private string valueNameField;

        private string requiredValueField;

        public RegistryRequiredStringValueCondition()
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
                // The third argument is the string at offset 219 of the string table, not null as
                // in RegistryMinimumVersionCondition.
                object value = Scripting.GetRegLocalMachineValue(this.KeyName, this.ValueName, EmbeddedStringReader.ReadString(219));
                
                if (value == null)
                {
                    return EmbeddedDataReader.ReadInt32(96) != 0;
                }
                // ToString lets non-string data take part by its text form; a boxed DWORD 1, for
                // example, is compared as "1".
                return Product.IsSame(value.ToString(), this.RequiredValue);
            }
        }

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
        /// Compared as given, with no Product.Rebrand step as in
        /// RegistryFindLocalMachineValueCondition.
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
