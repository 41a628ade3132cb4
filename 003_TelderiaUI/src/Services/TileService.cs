using System.Linq;
using System.Windows.Media;
using Microsoft.Phone.Shell;

namespace Telderia.UI.Services
{
    /// <summary>
    /// Updates the application's iconic start tile: the unread counter and its background.
    /// </summary>
    public class TileService
    {
        /// <summary>
        /// Background of a tile that is not transparent.
        /// </summary>
        private static readonly Color TileColor = Color.FromArgb(255, 0, 90, 160);

        public void SetCounter(int count)
        {
            Update(new IconicTileData { Count = count });
        }

        /// <summary>
        /// A transparent tile shows the start screen behind it, otherwise the tile gets its own
        /// colour.
        /// </summary>
        public void UpdateColorIconicTile(bool isTransparent)
        {
            Update(new IconicTileData { BackgroundColor = isTransparent ? Colors.Transparent : TileColor });
        }

        private static void Update(ShellTileData data)
        {
            // The first active tile is always the application's own one.
            var tile = ShellTile.ActiveTiles.FirstOrDefault();
            if (tile != null)
            {
                tile.Update(data);
            }
        }
    }
}
