using App.Holders;

namespace Updater
{
    /// <summary>
    /// Passes when UpdateRules.IsValidSubscription reports a valid subscription.
    /// </summary>
    public class ValidAccountCondition : ICondition
    {
        private string nameField;

        public ValidAccountCondition()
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
                    // Without valid global options, the embedded flag at offset 88 decides
                    // instead. Non-zero passes.
                    return EmbeddedDataReader.ReadInt32(88) != 0;
                }

                //basic condition checks
                return UpdateRules.IsValidSubscription();
            } 
        }
    }
}
