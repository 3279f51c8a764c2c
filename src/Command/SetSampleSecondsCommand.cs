/*
 * Stores the number of sample seconds in AppState, then saves AppState.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetSampleSecondsCommand
    {
        public static void Execute(int sampleSeconds)
        {
            AppState.Instance.SampleSeconds = sampleSeconds;
            AppState.Instance.Save(false);
        }
    }
}
