/*
 * Runs the command classes against the state that TestState.Reset rebuilds before every test,
 * since xUnit makes a new instance of the class for each test. TestState.Output runs a delegate
 * and returns text, and the assertions search that text for the task, message box or field values
 * the command produced. The tests cover buying a tag, keeping the application tile in step with
 * the newest tag and the saved state, pinning the tag now tile, and the upgrade, support and
 * BuyZunePassCommand tasks.
 */
using System;
using System.Linq;
using Microsoft.Phone.Shell;
using IxbeTor.Command;
using IxbeTor.Helpers;
using IxbeTor.Model;
using IxbeTor.VO;
using Xunit;

namespace IxbeTor.Tests
{
    public class CommandTests
    {
        public CommandTests()
        {
            TestState.Reset();
        }

        [Fact]
        public void BuyTagPrefersTheMarketplaceSearchThenThePurchaseUrl()
        {
            TagVO tag = TestState.Tag(1, "Song", "Band");
            tag.SearchTerms = "Band Song";
            tag.PurchaseUrl = "http://buy.example/1";

            // When both are set, the search terms win over the purchase URL, and the search is for
            // music.
            Assert.Contains("MarketplaceSearchTask SearchTerms=Band Song ContentType=Music", TestState.Output(delegate { BuyTagCommand.Execute(tag); }));

            // With no search terms, the purchase URL opens in the browser instead.
            tag.SearchTerms = null;
            Assert.Contains("WebBrowserTask URL=http://buy.example/1", TestState.Output(delegate { BuyTagCommand.Execute(tag); }));

            // While offline, only a message box titled with the tag appears and no task is
            // launched.
            AppState.Instance.IsNetworkAvailable = false;
            string offline = TestState.Output(delegate { BuyTagCommand.Execute(tag); });
            Assert.Contains("MessageBox [Song] Sorry, going to the Zune Marketplace is not possible", offline);
            Assert.DoesNotContain("Task", offline);
        }

        [Fact]
        public void AddingAndDeletingTagsKeepsTheTileAndTheSavedState()
        {
            ShellTile applicationTile = ShellTile.ActiveTiles.First();
            // Each added tag becomes the back of the application tile, so the second tag is the
            // one shown.
            TagVO first = AddTagCommand.Execute(TestState.Tag(1, "First", "Artist A"));
            AddTagCommand.Execute(TestState.Tag(2, "Second", "Artist B"));
            Assert.Equal("Second", applicationTile.Data.BackTitle);
            Assert.Equal("Artist B", applicationTile.Data.BackContent);

            DeleteTagCommand.Execute(AppState.Instance.GetTagById(2));
            Assert.Equal("First", applicationTile.Data.BackTitle);
            // ClearMemory followed by Load proves the deletion was saved, not only applied in
            // memory.
            TestState.ClearMemory();
            AppState.Instance.Load();
            Assert.Equal("First", AppState.Instance.Tags.Single().Title);

            DeleteTagCommand.Execute(AppState.Instance.Tags.Single());
            Assert.Empty(AppState.Instance.Tags);
            // With no tags left, the tile back falls to empty strings instead of keeping the last
            // tag.
            Assert.Equal("", applicationTile.Data.BackTitle);
            Assert.Equal("", applicationTile.Data.BackContent);
        }

        [Fact]
        public void PinnedTagNowTileIsFoundAndOpensTheRecording()
        {
            // No shortcut tile exists after Reset, so the lookup must find none before pinning.
            Assert.Null(ShellTilesHelper.GetTagNowShortcutTile());

            PinTagNowToStartCommand.Execute();

            ShellTile tile = ShellTilesHelper.GetTagNowShortcutTile();
            Assert.Equal("/Controls/MainPage.xaml?state=RecordTagState", tile.NavigationUri.ToString());
            Assert.Equal("tag now", tile.Data.Title);
            // The shortcut is a separate tile from the application tile, which stays first in
            // ActiveTiles.
            Assert.NotSame(ShellTile.ActiveTiles.First(), tile);
        }

        [Fact]
        public void UpgradeSupportAndZunePassOpenTheirTasks()
        {
            AppState.Instance.UpgradeAppId = "upgrade-app";
            AppState.Instance.ZunePass = "http://zunepass.example/";

            // Each command takes its target from AppState, so the UpgradeAppId and ZunePass values
            // set above decide what the tasks receive.
            Assert.Contains("MarketplaceDetailTask ContentIdentifier=upgrade-app ContentType=Applications", TestState.Output(UpgradeApp.Execute));
            Assert.Contains("EmailComposeTask To=support@garsario.com", TestState.Output(ContactSupportCommand.Execute));
            Assert.Contains("WebBrowserTask URL=http://zunepass.example/", TestState.Output(BuyZunePassCommand.Execute));
        }
    }
}
