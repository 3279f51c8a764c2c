using System;
using System.Windows;
using Microsoft.Phone.Tasks;
using IxbeTor.VO;
using IxbeTor.Model;

namespace IxbeTor.Command {

    internal static class BuyTagCommand {

        // When going from tagging to purchasing, the app holds the tag audio in memory and doesn't 
        // save state.  When the user returns to the app, the results of the tag are lost.  To prevent
        // this, the app state is saved to disk right before we start the Zune Marketplace.

        public static void Execute(TagVO tag) {
		    // Saves with isExiting true, so no quota prompt or error box appears before the task
		    // takes over.
		    AppState.Instance.Save(true);

			// Marketplace search is preferred. The purchase URL is used only when there are no
			// search terms.
			if (AppState.Instance.IsNetworkAvailable && !String.IsNullOrEmpty(tag.SearchTerms)) {
				MarketplaceSearchTask marketplaceSearchTask = new MarketplaceSearchTask();
				marketplaceSearchTask.SearchTerms = tag.SearchTerms;
				marketplaceSearchTask.ContentType = MarketplaceContentType.Music;
				marketplaceSearchTask.Show();
			} else if (AppState.Instance.IsNetworkAvailable && !String.IsNullOrEmpty(tag.PurchaseUrl)) {	
				WebBrowserTask webBrowserTask = new WebBrowserTask();
				webBrowserTask.URL = tag.PurchaseUrl;
				webBrowserTask.Show();
			} else {
				MessageBox.Show("Sorry, going to the Zune Marketplace is not possible at this time.", tag.Title, MessageBoxButton.OK);
			}
        }

    }
}
