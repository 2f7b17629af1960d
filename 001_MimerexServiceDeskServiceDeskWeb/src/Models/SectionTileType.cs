namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Values of tHdSection.TileType, as offered by SectionEditModel.TileTypeChooser: 0 is the
    /// square tile (the default look, filled with the section's tile colour), 1 the ribbon under
    /// the icon.
    /// </summary>
    public static class SectionTileType
    {
        public const int TILE_SQUARE = 0;
        public const int Default = TILE_SQUARE;
    }

    /// <summary>
    /// Tile types of a section as the grids hand them to the page (the numbers of SectionTileType).
    /// </summary>
    public enum hd_tile_type
    {
        /// <summary>The ribbon under the icon, the look of a form section.</summary>
        FORM = 1
    }
}
