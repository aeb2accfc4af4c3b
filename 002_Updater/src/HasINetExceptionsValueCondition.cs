using System;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Updater
{
    /// <summary>
    /// A condition that checks for a value in the Internet Explorer restrictions policy.
    /// </summary>
    public class HasINetExceptionsValueCondition : ICondition
    {
        #region Value to test
        /// <summary>
        /// The text that registry value names are searched for, using a case-insensitive
        /// ends-with search.
        /// </summary>
        public string ValuesToSearch { get; set; }
        #endregion

        #region Required value
        /// <summary>
        /// The value to test against (using case-insensitive comparison).
        /// </summary>
        public string RequiredValue { get; set; }
        #endregion

        #region ICondition Members

        public override string Name { get; set; }

        /// <summary>
        /// See <see cref="ICondition.IsSatisfied"/>
        /// </summary>
        internal override bool IsSatisfied
        {
            get
            {
                // Opened read-only under HKLM; a missing key means no policy, so the condition
                // fails.
                RegistryKey restrictionsKey = Registry.LocalMachine.OpenSubKey(@"Software\Policies\Microsoft\Internet Explorer\Restrictions", false);
                if (restrictionsKey == null)
                {
                    return false;
                }
                var valueNames = restrictionsKey.GetValueNames();
                for (int i = 0; i < valueNames.Length; i += 1)
                {
                    string valueName = valueNames[i];
                    // Only the first name that ends with the search text, holds a string and
                    // equals RequiredValue decides the result; later names are never examined.
                    if (valueName.EndsWith(ValuesToSearch, StringComparison.OrdinalIgnoreCase))
                    {
                        if (restrictionsKey.GetValueKind(valueName) == RegistryValueKind.String)
                        {
                            if (String.Equals(restrictionsKey.GetValue(valueName) as string, RequiredValue, StringComparison.OrdinalIgnoreCase))
                            {
                                // Splits the trailing digits from the name, e.g. "Entry7" gives
                                // prefix "Entry" and index 7.
                                int lastIndex = -1;
                                string valuePrefix = "";
                                foreach (char character in valueName.Reverse())
                                {
                                    if (!Char.IsDigit(character))
                                    {
                                        Int32.TryParse(valueName.Substring(valueName.LastIndexOf(character) + 1), out lastIndex);
                                        valuePrefix = valueName.Substring(0, valueName.LastIndexOf(character) + 1);
                                        break;
                                    }
                                }
                                // A name made only of digits leaves the index at -1 and fails; one
                                // with no trailing digits gives 0, which has no earlier entry.
                                if (lastIndex > -1)
                                {
                                    // Walks back by two, keeping the same parity: for index 7 it
                                    // checks Entry5, Entry3 and Entry1. A missing, empty or
                                    // non-string value there satisfies the condition.
                                    for (int earlierIndex = lastIndex - 2; earlierIndex >= 0; earlierIndex -= 2)
                                    {
                                        if (String.IsNullOrEmpty(restrictionsKey.GetValue(valuePrefix + earlierIndex) as string))
                                        {
                                            return true;
                                        }
                                    }
                                }
                                return false;
                            }
                        }
                    }
                }
                return false;
            }
        }
        #endregion
    }
}
