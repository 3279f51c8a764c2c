/*
 * Shows the Marketplace detail page of the application whose id is in AppState's UpgradeAppId,
 * which UserDetailsHelper fills from the user-details answer.
 */
using Microsoft.Phone.Tasks;
using IxbeTor.Model;

namespace IxbeTor.Command
{
    public static class UpgradeApp
    {
        public static void Execute()
        {
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            marketplaceDetailTask.ContentIdentifier = AppState.Instance.UpgradeAppId;
            marketplaceDetailTask.ContentType = MarketplaceContentType.Applications;
            marketplaceDetailTask.Show();
        }
    }
}
