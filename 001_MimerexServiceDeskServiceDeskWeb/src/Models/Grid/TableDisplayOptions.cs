namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
    /// <summary>
    /// How a grid is shown: as rows or as tiles, and where its detail opens.
    /// </summary>
    public class TableDisplayOptions
    {
        public TableDisplayOptions(bool? showTiles, bool allowTiles, bool allowDetailedTiles, bool detailHorizontal, bool inDetail = false)
        {
            ShowTiles = showTiles;
            AllowTiles = allowTiles;
            AllowDetailedTiles = allowDetailedTiles;
            DetailHorizontal = detailHorizontal;
            InDetail = inDetail;
        }

        /// <summary>
        /// The rows are shown as tiles (compact mode); null: the person has not chosen.
        /// </summary>
        public bool? ShowTiles { get; set; }

        /// <summary>
        /// The person may switch between rows and tiles.
        /// </summary>
        public bool AllowTiles { get; set; }

        public bool AllowDetailedTiles { get; set; }

        /// <summary>
        /// The detail of the selected row opens below the grid rather than beside it (Person/Display's
        /// horizontal layout: the divider between them is horizontal).
        /// </summary>
        public bool DetailHorizontal { get; set; }

        /// <summary>
        /// The grid is part of another record's detail (e.g. the relations of a ticket).
        /// </summary>
        public bool InDetail { get; set; }

        /// <summary>
        /// A click on a tile opens the row's detail.
        /// </summary>
        public bool TilesOpenDetail { get; set; }
    }
}
