/*
 * Stores the device id that UserDetailsHelper later sends, then saves AppState.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetDeviceIdCommand
    {
        public static void Execute(string deviceId)
        {
            AppState.Instance.DeviceId = deviceId;
            AppState.Instance.Save(false);
        }
    }
}
