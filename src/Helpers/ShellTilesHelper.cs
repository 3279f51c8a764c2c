using System.Linq;
using Microsoft.Phone.Shell;

namespace IxbeTor.Helpers
{
    public static class ShellTilesHelper
    {
        /// <summary>
        /// The pinned "tag now" tile, the one that opens state=RecordTagState, or null.
        /// </summary>
        public static ShellTile GetTagNowShortcutTile()
        {
            return ShellTile.ActiveTiles.FirstOrDefault(tile => tile.NavigationUri.ToString().Contains("state=RecordTagState"));
        }
    }
}
