/*
 * Stores the language, which UserDetailsHelper puts in its requests, and saves AppState.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetLanguageCommand
    {
        public static void Execute(string language)
        {
            AppState.Instance.Language = language;
            AppState.Instance.Save(false);
        }
    }
}
