/*
 * Passes when UpdateRules.CompareVersions, given Strings.Same, the version in Strings.Version and
 * RequiredVersion, returns exactly 1. If UpdateRules.ValidateGlobalOptions fails, the answer comes
 * from an embedded flag instead.
 */
using System;
using App.Holders;

namespace Updater
{
    public class PlayerVersionCondition : ICondition
    {
        private string nameField;
        private string requiredVersionField;

        public PlayerVersionCondition()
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
                //check for options
                if (!UpdateRules.ValidateGlobalOptions())
                {
                    // The fallback answer is the Int32 at offset 92 of the embedded data, where
                    // any nonzero value counts as satisfied.
                    return EmbeddedDataReader.ReadInt32(92) != 0;
                }

                //basic condition checks
                return UpdateRules.CompareVersions(Strings.Same, new Version(Strings.Version), this.RequiredVersion) == 1;
            }
        }
        /// <summary>
        /// Passed unparsed to CompareVersions, unlike the Version built from Strings.Version.
        /// </summary>
        public string RequiredVersion
        {
            get
            {
                return this.requiredVersionField;
            }
            set
            {
                this.requiredVersionField = value;
            }
        }
    }
}
