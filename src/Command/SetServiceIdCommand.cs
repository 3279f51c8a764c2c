/*
 * Stores the service id in AppState and saves it, remembering whether it differed from the
 * previous one.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetServiceIdCommand
    {
        private static bool hasChanged;

        public static void Execute(string serviceId)
        {
            // Compared before assigning; != on strings is ordinal and case-sensitive.
            hasChanged = AppState.Instance.ServiceId != serviceId;
            AppState.Instance.ServiceId = serviceId;
            AppState.Instance.Save(false);
        }

        /// <summary>
        /// Whether the last Execute changed the service id.
        /// </summary>
        public static bool HasChangedSinceLastExecute()
        {
            return hasChanged;
        }
    }
}
