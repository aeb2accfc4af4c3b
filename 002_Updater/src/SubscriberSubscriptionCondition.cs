using App.Holders;

namespace Updater
{
    /// <summary>
    /// Passes when RequiredSubscription is found, via UpdateRules.IsStringInList, in the current
    /// subscriber's subscriptions.
    /// </summary>
    public class SubscriberSubscriptionCondition : ICondition
    {
        private string nameField;

        private string requiredSubscriptionField;

        public SubscriberSubscriptionCondition()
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
                    // Global options did not validate, so the subscription list is not consulted.
                    // The stored flag at embedded offset 80 decides: non-zero passes, zero fails.
                    return EmbeddedDataReader.ReadInt32(80) != 0;
                }

                //basic condition checks
                bool containedInSubscription = UpdateRules.IsStringInList(SubscriberInfo.Current.subscriptions, this.RequiredSubscription);

                
                //found
                if (containedInSubscription)
                {
                    return true;
                }
                // Also the result when RequiredSubscription matches no entry.
                return false;
            }
        }

        /// <summary>
        /// The suscription id to check against - if this matches one of the subscriber subscriptions then it passes.
        /// </summary>
        public string RequiredSubscription
        {
            get
            {
                return this.requiredSubscriptionField;
            }
            set
            {
                this.requiredSubscriptionField = value;
            }
        }
    }
}
