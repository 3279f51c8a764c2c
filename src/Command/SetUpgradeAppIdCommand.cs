/*
 * Stores the upgrade app's id, which UpgradeApp later opens in the Marketplace, then saves.
 */
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class SetUpgradeAppIdCommand
    {
        public static void Execute(string upgradeAppId)
        {
            AppState.Instance.UpgradeAppId = upgradeAppId;
            AppState.Instance.Save(false);
        }
    }
}
