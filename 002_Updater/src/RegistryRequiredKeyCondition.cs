using Microsoft.Win32;
using App.Holders;

namespace Updater
{
    /// <summary>
    /// Passes when KeyName exists under HKEY_LOCAL_MACHINE. Unlike the subscriber conditions,
    /// global options are not checked.
    /// </summary>
    public class RegistryRequiredKeyCondition : ICondition
    {
        private string nameField;

        private string keyNameField;

        public RegistryRequiredKeyCondition()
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
                // Any non-null result counts as present. The value name and third argument are
                // embedded strings at offsets 200 and 219.
                return Scripting.GetRegLocalMachineValue(this.KeyName, EmbeddedStringReader.ReadString(200), EmbeddedStringReader.ReadString(219)) != null;
            }
        }

        /// <summary>
        /// The HKEY_LOCAL_MACHINE relative path to the key for which the existence will be tested 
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
    }
}
