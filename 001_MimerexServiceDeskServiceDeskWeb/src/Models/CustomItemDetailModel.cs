/*
 * Loads the full detail of one custom column with a single multi-statement query. The query
 * returns the localized column row, the column's values in order, the ticket types linked to it,
 * and the sections that use it. A section counts as using the column either through its new-ticket
 * form or through a required column in one of its type's states with TicketStateBehaviorId 1. The
 * result sets are read back in the same order as the statements, so the SQL and the Read calls
 * must change together.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class CustomItemDetailModel : tColumn
    {
        public static CustomItemDetailModel GetById(int id)
        {
            var model = new CustomItemDetailModel();
            // Ids below 1 skip the database and return an empty model whose collections are the
            // empty defaults.
            if (id < 1)
            {
                return model;
            }
            using (var scope = ConnectionScope.Get())
            {
                // The locale comes from the current person, so the title is localized per user.
                // The last statement uses UNION rather than UNION ALL, so a section reached both
                // through the form and through a required state column appears once.
                using (var grid = scope.Connection.QueryMultiple(@"select * from vColumnLoc where iColumnId=@id and ColumnLocaleId = @columnLocaleId; 
                                                                    SELECT * FROM tColumnValue WHERE liColumnId = @id ORDER BY nOrder;
                                                                    select TT.id, TicketType as [Name] from TicketType TT 
                                                                    left join TicketTypeColumn TTC on TT.id = TTC.TicketTypeId 
                                                                    where TTC.ColumnId = @id;
select iHdSectionId id, sHdSection as [Name], LibraryIconId ImgId, TileColor BackgroundColor, TileType from tHdSection S
join NewTicketFormColumn NTFC on S.iHdSectionId = NTFC.SectionId and NTFC.ColumnId = @id
where S.sHdSectionNewHdTicketUrl is null and S.dHdSectionRemoved is null

union 

select iHdSectionId id, sHdSection as [Name], LibraryIconId ImgId, TileColor BackgroundColor, TileType from tHdSection S
join TicketState TS on TS.TicketTypeId =  S.TicketTypeId and TS.TicketStateBehaviorId = 1
join TicketStateRequiredColumn TSRC on TSRC.TicketStateId = TS.id and TSRC.ColumnId = @id
where S.sHdSectionNewHdTicketUrl is null and S.dHdSectionRemoved is null;", new { id, columnLocaleId = PersonPrincipal.CurrentPerson.LocaleId() }))
                {
                    var result = grid.Read<CustomItemDetailModel>();
                    // When no column row exists, the title carries the localized "record does not
                    // exist" text and the remaining result sets are never read.
                    if (!result.Any())
                    {
                        model.sTitle = Localization.RecordDoesNotExist;
                        return model;
                    }
                    model = result.First();
                    if(model != null)
                    {
                        model.ColumnValues = grid.Read<tColumnValue>().ToList();
                        model.UsedInProcesses = grid.Read<UsedInEntitesClass>().ToList();
                        // Columns from ImgId onward (ImgId, BackgroundColor, TileType) map to the
                        // TileIconModel, and id and Name map to the item. The lambda attaches the
                        // icon to its item.
                        model.UsedInSections = grid.Read<UsedInEntitesClass, TileIconModel, UsedInEntitesClass>((Item, Icon) =>
                        {
                            Item.Icon = Icon;
                            return Item;
                        }, "ImgId");
                    }
                }
            }
            return model;
        }

        /// <summary>
        /// These default to empty lists, so an id below 1 or a missing record gives empty
        /// collections, never null.
        /// </summary>
        public IEnumerable<tColumnValue> ColumnValues { get; set; } = new List<tColumnValue>();

        public IEnumerable<UsedInEntitesClass> UsedInSections { get; set; } = new List<UsedInEntitesClass>();

        public IEnumerable<UsedInEntitesClass> UsedInProcesses { get; set; } = new List<UsedInEntitesClass>();
    }


    /// <summary>
    /// One shape serves both ticket types and sections; Icon is only filled for sections.
    /// </summary>
    public class UsedInEntitesClass
    {
        public TileIconModel Icon { get; set; }

        public string Name { get; set; }

        public int Id { get; set; }
    }
}
