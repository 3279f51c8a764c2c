/*
 * Marks in AppState that a tag has been entered, then saves AppState.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetHasEnteredTag
    {
        public static void Execute()
        {
            AppState.Instance.HasEnteredTag = true;
            AppState.Instance.Save(false);
        }
    }
}
