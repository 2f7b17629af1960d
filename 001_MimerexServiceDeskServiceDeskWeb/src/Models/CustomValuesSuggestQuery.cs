using System.ComponentModel.DataAnnotations;
using Mimerex.API.Core;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Tells us which column should be filled and with what values
    /// </summary>
    public class CustomValuesSuggestQuery : SuggestQueryModel
    {
        /// <summary>
        /// Only for text fields (could be section or header) - query text data
        /// Only for numerical system fields - query appropriate system values
        /// </summary>
        public int ColumnId { get; set; }

        /// <summary>
        /// Only for text fields with autocomplete type Header - the section which this header belongs to
        /// </summary>
        public int? SectionId { get; set; }

        /// <summary>
        /// Only for system fields - what kind of system field is it (tCompUser / tEnumCompType / tHdTicket)
        /// </summary>
        public string ColumnType { get; set; }

    }
}
