/*
 * Turns a dynamic ticket row into a tile model and exposes the label/value rows the tile displays.
 * GetTileFromDynamic copies the row's fields into the model and its TicketProperties, and builds
 * the icon URL from the UrlHelper passed in. Properties and NameWithTag then read TicketProperties
 * each time they are accessed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
  public class TicketsTileModel : BaseTileModel
  {
    public int? TicketUserId { get; set; }

    public bool Resolved { get; set; }

    public bool Approving { get; set; }

    /// <summary>
    /// For example, Name "Printer" and RequestTag "R5" give "Printer (R5)".
    /// </summary>
    public string NameWithTag => Name + " (" + TicketProperties.RequestTag + ")";

    public bool CustomWorkflow { get; set; }

    /// <summary>
    /// Initialised here so that NameWithTag and Properties can read it on a newly constructed model
    /// without a null reference.
    /// </summary>
    public TicketsTilePropertyValuesModel TicketProperties { get; set; } = new TicketsTilePropertyValuesModel();

    /// <summary>
    /// A new list is built on each get, in a fixed order: tag, optional requester, service, solver,
    /// state.
    /// </summary>
    public override List<TileValuesModel> Properties {
      get {
        var properties = new List<TileValuesModel>();
        properties.Add(new TileValuesModel(Localization.RequestTag + ":", TicketProperties.RequestTag, false));
        // Only the requester row is skipped when its value is null or empty. The other rows are
        // added even when their values are empty.
        if (!string.IsNullOrEmpty(TicketProperties.Requester))
          properties.Add(new TileValuesModel(Localization.RequesterColon, TicketProperties.Requester, false));
        properties.Add(new TileValuesModel(Localization.Service + ":", TicketProperties?.SectionName, true));
        properties.Add(new TileValuesModel(Localization.SolverColon, TicketProperties.Solver, false));
        properties.Add(new TileValuesModel(Localization.StateColon, TicketProperties.State, false));
        return properties;
      }
    }

    /// <summary>
    /// Approving and CustomWorkflow are true only when the row's field equals 1, so 0 or 2 both
    /// give false.
    /// </summary>
    public static TicketsTileModel GetTileFromDynamic(dynamic tile, UrlHelper urlHelper) {
      // The icon link is built by the caller's UrlHelper (the controller's: after an await, Mono runs on
      // without the request's HttpContext.Current).

      return new TicketsTileModel() {
        Id = tile.TicketId,
        Name = tile.TicketName,
        Type = TileType.Ticket,
        TicketUserId = tile.TicketUserId,
        Approving = tile.TicketApproving == 1,
        CustomWorkflow = tile.TicketCustomWorkflow == 1,
        DontUseHref = true,
        Icon = new TileIconModel() {
          BackgroundColor = tile.BackgroundColor,
          ImgId = tile.ImgId,
          TileType = tile.TileType,
          ImgUrl = urlHelper.Action("Icon", "Section", new { id = tile.ImgId, size=CacheParams.SectionIcons.Value })
        },
        TicketProperties = new TicketsTilePropertyValuesModel() {
          RequestTag = tile.RequestTag,
          Requester = tile.TicketRequester,
          SectionName = tile.TicketSection,
          Solver = tile.TicketSolver,
          RequesterAccount = tile.RequesterAccount,
          SolverAccount = tile.SolverAccount,
          State = tile.TicketState,
          RequesterPortraitHash = tile.TicketRequesterPortraitHash
        }
    };
    }
  }
}
