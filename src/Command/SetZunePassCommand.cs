/*
 * Stores the ZunePass string in AppState as given, then saves AppState.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetZunePassCommand
    {
        public static void Execute(string zunePass)
        {
            AppState.Instance.ZunePass = zunePass;
            AppState.Instance.Save(false);
        }
    }
}
