using System;
using Microsoft.Phone.Shell;

namespace IxbeTor.Command
{
    public static class PinTagNowToStartCommand
    {
        /// <summary>
        /// The tile opens MainPage with state=RecordTagState, which starts tagging at once.
        /// </summary>
        public static void Execute()
        {
            StandardTileData tileData = new StandardTileData();
            tileData.Title = "tag now";
            tileData.BackgroundImage = new Uri("Background.png", UriKind.Relative);

            ShellTile.Create(new Uri("/Controls/MainPage.xaml?state=RecordTagState", UriKind.Relative), tileData);
        }
    }
}
