/*
 * Stores the chosen tag sort type in AppState, then saves AppState.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetTagSortCommand
    {
        public static void Execute(AppState.TagSortType tagSort)
        {
            AppState.Instance.TagSort = tagSort;
            AppState.Instance.Save(false);
        }
    }
}
