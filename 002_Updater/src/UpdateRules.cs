using System;
using System.Linq;

namespace Updater
{
    /// <summary>
    /// The global options the update rules read. The caller that evaluates the rules sets them.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// The installed player's version.
        /// </summary>
        public static string Version;

        /// <summary>
        /// Relation for UpdateRules.CompareVersions: the versions are equal.
        /// </summary>
        public const string Same = "Same";
    }

    public class SubscriberInfo
    {
        public static SubscriberInfo Current;

        public string[] groups;
        public string[] subscriptions;
    }

    public static class UpdateRules
    {
        /// <summary>
        /// Whether the current subscriber and the player version are set.
        /// </summary>
        public static bool ValidateGlobalOptions()
        {
            return SubscriberInfo.Current != null && !String.IsNullOrEmpty(Strings.Version);
        }

        /// <summary>
        /// Whether one of the strings in list is among the comma-separated entries of wanted.
        /// </summary>
        public static bool IsStringInList(string[] list, string wanted)
        {
            if (list == null || wanted == null)
                return false;
            var entries = wanted.Split(',').Select(w => w.Trim());
            return list.Any(s => entries.Contains(s, StringComparer.OrdinalIgnoreCase));
        }

        public static bool IsValidSubscription()
        {
            return SubscriberInfo.Current.subscriptions != null && SubscriberInfo.Current.subscriptions.Length > 0;
        }

        /// <summary>
        /// 1 when version and requiredVersion stand in the named relation, otherwise 0.
        /// </summary>
        public static int CompareVersions(string relation, Version version, string requiredVersion)
        {
            int order = version.CompareTo(new Version(requiredVersion));
            return relation == Strings.Same && order == 0 ? 1 : 0;
        }
    }
}
