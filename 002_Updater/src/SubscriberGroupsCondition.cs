using App.Holders;

namespace Updater
{
    /// <summary>
    /// Passes when UpdateRules.IsStringInList finds RequiredGroups among the current subscriber's
    /// groups.
    /// </summary>
    public class SubscriberGroupsCondition : ICondition
    {
        private string nameField;

        private string requiredGroupsField;

        public SubscriberGroupsCondition()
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
                    // Global options did not validate, so the groups are not consulted. The stored
                    // flag at embedded offset 84 decides: non-zero passes, zero fails.
                    return EmbeddedDataReader.ReadInt32(84) != 0;
                }

                //basic condition checks
                bool containedInGroups = UpdateRules.IsStringInList(SubscriberInfo.Current.groups, this.RequiredGroups);
                
                //found
                if (containedInGroups)
                {
                    return true;
                }
                // Also the result when nothing matches.
                return false;
            }
        }

        /// <summary>
        /// The groups to check against - if one of the subscriber groups is found in this list then the condition passes.
        /// </summary>
        public string RequiredGroups
        {
            get
            {
                return this.requiredGroupsField;
            }
            set
            {
                this.requiredGroupsField = value;
            }
        }
    }
}
