/*
 * Sets AppState's HasSetUpApp to true and saves; nothing here clears it.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetHasSetUpApp
    {
        public static void Execute()
        {
            AppState.Instance.HasSetUpApp = true;
            AppState.Instance.Save(false);
        }
    }
}
