/*
 * Stores the given credits collection in AppState, then calls Save on AppState.
 */
using System.Collections.ObjectModel;
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetCreditsCommand
    {
        public static void Execute(ObservableCollection<int> credits)
        {
            AppState.Instance.Credits = credits;
            AppState.Instance.Save(false);
        }
    }
}
