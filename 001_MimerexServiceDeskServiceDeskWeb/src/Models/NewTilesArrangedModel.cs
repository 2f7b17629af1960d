/*
 * Defines the tile models for the requester search index: three tile subtypes that add provider,
 * Class and property/value fields, and a container for ticket, news, knowledge and section tile
 * lists. GetTiles can strip group-header rows from any of those lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class RequesterSearchProviderItemsModel : BaseTileModel
    {
        public int ProviderId { get; set; }
        public bool Displayed { get; set; }
        public int Order { get; set; }
        public DateTime CreatedDate { get; set; }
    }
    public class MainPageAssetsModel : BaseTileModel
    {
        public string Class { get; set; }
    }
    public class ObjectsSearchTileModel : BaseTileModel
    {
        public string Value { get; set; }
        public string PropertyName { get; set; }
    }
    public class RequesterSearchIndexModel
    {
        /// <summary>
        /// All four lists start empty, so callers can enumerate them without null checks.
        /// </summary>
        public RequesterSearchIndexModel()
        {
            Tickets = new List<TicketsTileModel>();
            News = new List<RequesterSearchProviderItemsModel>();
            Knowledges = new List<BaseTileModel>();
            Sections = new List<BaseTileModel>();
        }

        public List<TicketsTileModel> Tickets { get; set; }
        public List<RequesterSearchProviderItemsModel> News { get; set; }
        public List<BaseTileModel> Knowledges { get; set; }
        public List<BaseTileModel> Sections { get; set; }

        // Excludes group header rows when requested
        public List<T> GetTiles<T>(List<T> tiles, bool excludeHeader) where T : BaseTileModel
        {
            // An empty list, or excludeHeader false, returns the same list instance. Otherwise a
            // new filtered list is returned and the input is left untouched.
            if (tiles.Any() && excludeHeader)
            {
                return tiles.Where(x => x.RowType != SuggestionRowType.GroupName).ToList();
            }
            return tiles;
        }


    }

}
