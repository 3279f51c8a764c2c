/*
 * Sets AppState's IsEulaAgreed flag to true, then saves AppState at once.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class AgreeToEulaCommand
    {
        public static void Execute()
        {
            AppState.Instance.IsEulaAgreed = true;
            AppState.Instance.Save(false);
        }
    }
}
