// Stand-in for the Windows Phone platform: Start screen tiles, kept in memory. ActiveTiles holds
// the application's own tile first, as on the phone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Phone.Shell
{
    public abstract class ShellTileData
    {
        public string Title { get; set; }
    }

    public class StandardTileData : ShellTileData
    {
        public Uri BackgroundImage { get; set; }
        public string BackTitle { get; set; }
        public string BackContent { get; set; }
    }

    public class ShellTile
    {
        private static readonly List<ShellTile> tiles = new List<ShellTile>() { new ShellTile(new Uri("/", UriKind.Relative)) };

        private ShellTile(Uri navigationUri)
        {
            NavigationUri = navigationUri;
            Data = new StandardTileData();
        }

        public static IEnumerable<ShellTile> ActiveTiles
        {
            get { return tiles.ToList(); }
        }

        public Uri NavigationUri { get; private set; }

        /// <summary>
        /// Not on the phone: what the tile shows, for a test to read.
        /// </summary>
        public StandardTileData Data { get; private set; }

        /// <summary>
        /// Refuses a second tile with the same NavigationUri, as the phone does.
        /// </summary>
        public static void Create(Uri navigationUri, ShellTileData initialData)
        {
            if (tiles.Any(tile => tile.NavigationUri.ToString() == navigationUri.ToString()))
            {
                throw new InvalidOperationException("Tiles can only be created when the application is in the foreground, and only once for the same uri.");
            }
            ShellTile created = new ShellTile(navigationUri);
            created.Update(initialData);
            tiles.Add(created);
        }

        /// <summary>
        /// Fields left null keep their value; an empty string clears one, as on the phone.
        /// </summary>
        public void Update(ShellTileData data)
        {
            if (data.Title != null) Data.Title = data.Title;

            StandardTileData standard = data as StandardTileData;
            if (standard != null)
            {
                if (standard.BackgroundImage != null) Data.BackgroundImage = standard.BackgroundImage;
                if (standard.BackTitle != null) Data.BackTitle = standard.BackTitle;
                if (standard.BackContent != null) Data.BackContent = standard.BackContent;
            }
        }
    }
}
