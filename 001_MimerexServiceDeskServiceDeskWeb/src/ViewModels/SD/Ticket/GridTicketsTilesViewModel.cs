/*
 * Turns the rows of a ticket grid into tile models. The outer constructor treats each dynamic row
 * as a dictionary of column values, asks the grid for that row's CSS class and builds one tile per
 * row. Each tile reads fixed keys from the row and derives a section colour and an alert icon
 * class. It also builds a list of display properties from the selectable columns, replacing empty
 * values with "-" and formatting dates and hour values.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using System;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.SD.Ticket
{
    public class GridTicketsTilesViewModel
    {
        public List<GridTicketTileViewModel> Tickets { get; set; }

        public GridTicketsTilesViewModel(IEnumerable<dynamic> data, List<Column> selectableColumns, WebGrid _grid, Controller cnt)
        {
            Tickets = new List<GridTicketTileViewModel>();
            foreach (var ticket in data)
            {
                // The implicit conversion from dynamic fails at runtime if a row does not
                // implement IDictionary<string, object>.
                IDictionary<string, object> ticketData = ticket;
                var rowClass = _grid.RowClass(ticketData, cnt.ControllerContext);
                Tickets.Add(new GridTicketTileViewModel(ticketData, selectableColumns, rowClass));
            }
        }
    }

    public class GridTicketTileViewModel
    {
        public IDictionary<string, object> Data { get; set; }
        public string TicketName { get; set; }
        public int TicketId { get; set; }
        public int SectionIconId { get; set; }
        public string SectionColor { get; set; }
        public bool HasRequesterPortrait { get; set; }
        public int RequesterId { get; set; }
        public string RequesterName { get; set; }
        public string RowClass { get; set; }
        public bool IsTicketResolved { get; set; }
        public string TicketTagColor { get; set; }
        public string TicketTag { get; set; }
        public string MessageTag { get; set; }
        public string TicketAlert { get; set; }
        public string TicketAlertClass { get; set; }
        public bool IsUserTicketSolverOrInSolverTeam { get; set; }
        public List<TileValuesModel> Properties { get; set; }
        public bool ShowDetailedTiles { get; set; }

        public GridTicketTileViewModel(IDictionary<string, object> ticketData, List<Column> selectableColumns, string rowClass)
        {
            // Any failure in the steps below, such as a missing key or a value of the wrong type,
            // is rethrown as an ArgumentException with the original exception as its inner
            // exception.
            try
            {
                // Data must be assigned first, because GetAlertClass, GetColor and the key reads
                // below all read from it.
                Data = ticketData;
                // An unboxing cast needs a boxed int here, so a null or other numeric type throws.
                TicketId = (int)Data["iHdTicketId"];
                MessageTag = Data["sHdTicketMessageTag"]?.ToString();
                TicketName = Data["sHdTicket"]?.ToString();
                TicketTagColor = Data["TicketTagTypeColor"]?.ToString();
                TicketTag = Data["TicketTagTypeName"]?.ToString();
                // A null value or any value other than 1 gives false.
                IsUserTicketSolverOrInSolverTeam = (int?)Data["TicketSolverOrSectionOperatorManagerSolver"] == 1;
                TicketAlert = Data["TicketAlert"]?.ToString();
                TicketAlertClass = GetAlertClass();
                SectionIconId = (int)Data["SectionIconId"];
                SectionColor = GetColor();
                HasRequesterPortrait = Data["PersonPortraitHash"] != null;
                // A null requester id becomes 0.
                RequesterId = (int?)Data["liHdTicketUserPersonId"] ?? default;
                RequesterName = Data["sHdTicketUser"]?.ToString();
                RowClass = rowClass;
                Properties = LoadProperties(Data, selectableColumns);
                ShowDetailedTiles = CurrentUserSettings.TicketsDetailedTiles.Value;
            }
            catch (Exception ex)
            {
                throw new ArgumentException(null, ex);
            }
        }

        /// <summary>
        /// A column is included only if it is displayable, is not flagged to be hidden in compact
        /// mode and is not flagged as the name column. Its caption and formatted value then become
        /// one tile property, in column order.
        /// </summary>
        private List<TileValuesModel> LoadProperties(IDictionary<string, object> ticketData, List<Column> selectableColumns)
        {
            var list = new List<TileValuesModel>();
            foreach (var column in selectableColumns)
            {
                if (column.Definition.Display && !column.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode) && !column.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfName))
                {
                    string itemValue = ticketData[column.Definition.DisplayDbColumn]?.ToString();
                    // The empty check runs before the type checks, so a null date or hour value
                    // shows "-" and is never cast or formatted.
                    if (string.IsNullOrEmpty(itemValue))
                    {
                        itemValue = "-";
                    }
                    else if (column.Definition.DbType == System.Data.DbType.DateTime)
                    {
                        // The raw value is cast to DateTime again rather than parsed from
                        // itemValue. The "g" pattern gives the short date plus short time in the
                        // user's local time.
                        itemValue = PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal((DateTime)ticketData[column.Definition.DisplayDbColumn], "g");
                    }
                    else if (column.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfHoursAndMinutesFormat))
                    {
                        itemValue = itemValue.ToHoursAndMinutesFormat();
                    }
                    // The third argument is true only for the column that holds the ticket's
                    // section.
                    var property = new TileValuesModel(column.Definition.Caption, itemValue, nameof(Models.Database.tHdTicket.sHdTicketHdSection).Equals(column.Definition.DisplayDbColumn));
                    list.Add(property);
                }
            }
            return list;
        }

        private string GetColor()
        {
            // Only sections whose tile type is Tile get their stored colour, written as "#" plus
            // the hex string. Every other tile type falls back to white.
            if ((int)Data["TileType"] == (int)Models.Database.tHdSection.TileTypes.Tile)
            {
                return "#" + ((int?)Data["TileColor"]).GetTileColorHexaString();
            }
            return "white";
        }

        private string GetAlertClass()
        {
            // A null severity, or any severity other than the three listed, yields an empty class,
            // so no alert icon is styled.
            switch ((HelpDeskDataContext.HdTicketSeverity?)Data["TicketAlertSeverityId"])
            {
                case HelpDeskDataContext.HdTicketSeverity.htsHigh:
                    return "alert-icon-high ms-Icon--WarningSolid";
                case HelpDeskDataContext.HdTicketSeverity.htsMedium:
                    return "alert-icon-medium ms-Icon--Warning";
                case HelpDeskDataContext.HdTicketSeverity.htsLow:
                    return "alert-icon-low ms-Icon--WarningSolid";
                default:
                    return string.Empty;
            }
        }
    }

    public class PostNewTicketViewModel
    {
        public int? LinkedTicketId { get; set; }
        public int? RelCompositeId { get; set; }
        public bool? CopyValues { get; set; }
        public int? PersonId { get; set; }
        public int? TicketTemplateId { get; set; }
        public string Objects { get; set; }
        public int? SectionId { get; set; }
        public int? SlaId { get; set; }
        public string PhoneNumber { get; set; }
        public bool DefaultTemplate { get; set; }
    }

    public class RequesterContactsViewModel
    {
        public string sPerson { get; set; }
        public string sPersonMobile { get; set; }
        public string sPersonEmail { get; set; }
        public string Email2 { get; set; }
        public string sPersonPhone { get; set; }
        public string Phone2 { get; set; }
        public string sPersonCompany { get; set; }
        public string sPersonDepartment { get; set; }
        public string sPersonWorkPosition { get; set; }
        public string sPersonOffice { get; set; }
        public string mPersonContact { get; set; }

        public static RequesterContactsViewModel FromPerson(Models.Database.tPerson person)
        {
            // Each call creates a new mapper from the shared AutoMapper configuration. The field
            // mapping from tPerson comes from that configuration.
            var mapper = AutoMapperConfig.Configuration.CreateMapper();
            var requesterContactsModel = mapper.Map<RequesterContactsViewModel>(person);
            return requesterContactsModel;
        }
    }
}
