using System.Linq;
using Microsoft.Phone.Shell;
using IxbeTor.Model;
using IxbeTor.VO;

namespace IxbeTor.Command
{
    public static class UpdateRecentTagTileCommand
    {
        /// <summary>
        /// The back of the application's own tile (the first active tile) shows the newest tag's
        /// title and artist; empty strings clear it when no tag is left.
        /// </summary>
        public static void Execute()
        {
            ShellTile applicationTile = ShellTile.ActiveTiles.First();
            TagVO newestTag = AppState.Instance.Tags.LastOrDefault();

            StandardTileData tileData = new StandardTileData();
            tileData.BackTitle = newestTag != null ? newestTag.Title : string.Empty;
            tileData.BackContent = newestTag != null ? newestTag.Artist : string.Empty;
            applicationTile.Update(tileData);
        }
    }
}
