/*
 * Models for UI tiles: a base tile with a name, a link, a type, an icon and a list of name/value
 * properties, which can render itself to HTML through the shared _Tile partial view.
 * TileValuesModel holds one listed property, TileIconModel works out the icon's background colour,
 * and TicketsTilePropertyValuesModel builds the solver and requester display strings for ticket
 * tiles.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using Mimerex.API.Utils;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class BaseTileModel
    {
        public BaseTileModel()
        {
            HideIcon = false;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Names longer than 50 characters are cut to their first 49 plus Localization.Dots, so a
        /// 60-character name becomes 49 characters followed by the dots; a null name stays null.
        /// </summary>
        public string ShortName => Name?.Length > 50 ? Name.Substring(0, 49) + Localization.Dots : Name;

        public virtual List<TileValuesModel> Properties { get; set; } = new List<TileValuesModel>();

        public string Url { get; set; }

        public TileType Type { get; set; }

        public SuggestionRowType RowType { get; set; }

        public bool HideIcon { get; set; }

        public bool DontUseHref { get; set; }

        public TileIconModel Icon { get; set; } = new TileIconModel();

        public string Html
        {
            get
            {
                // Builds a new controller on each read, wired to the current HTTP context, so this
                // property only works while a web request is being handled.
                Controller controller = new Controller("", AppIds.SD);
                controller.ControllerContext = new System.Web.Mvc.ControllerContext(new System.Web.HttpContextWrapper(System.Web.HttpContext.Current), new System.Web.Routing.RouteData { Values = { { "action", "RenderPartialView" }, { "controller", "Controller" } } }, controller);
                // Renders the shared tile partial with this model and returns the resulting HTML
                // string.
                return controller.RenderPartialView("~/Views/Shared/Tiles/_Tile.cshtml", this, new System.Web.Mvc.ViewDataDictionary());
            }
        }

        public string Description { get; set; }
    }

    public class TileValuesModel
    {
        public TileValuesModel()
        { }

        public TileValuesModel(string name, string value, bool shortFromLeft = false)
        {
            Name = name;
            Value = value;
            ShortFromLeft = shortFromLeft;
        }

        public string Name { get; set; }

        public bool ShortFromLeft { get; set; }

        public string Value { get; set; }
    }

    public class TileIconModel
    {
        private string _backgroundColorHex = string.Empty;

        public string ImgUrl { get; set; }

        public int? ImgId { get; set; }

        public int? BackgroundColor { get; set; }

        public string BackgroundColorHex
        {
            get
            {
                // An explicitly set non-empty value takes priority; setting an empty string falls
                // back to the computed colour.
                if (!string.IsNullOrEmpty(_backgroundColorHex))
                {
                    return _backgroundColorHex;
                }

                if (!BackgroundColor.HasValue)
                {
                    return null;
                }

                // Converts the numeric colour into its hex string through the
                // GetTileColorHexaString extension.
                return BackgroundColor.GetTileColorHexaString();
            }
            set => _backgroundColorHex = value;
        }

        public int? TileType { get; set; }
    }

    public class TicketsTilePropertyValuesModel
    {
        private string _solver = string.Empty;
        private string _requester = string.Empty;

        public string Solver
        {
            // Joins the name and account, so "Ann" with account "ann1" gives "Ann, ann1"; with no
            // name the result is "-".
            get => !string.IsNullOrEmpty(_solver) ?
                (!string.IsNullOrEmpty(SolverAccount) ? _solver + ", " + SolverAccount : _solver) :
                "-";
            set => _solver = value;
        }

        public string SolverAccount { get; set; }

        public string Requester
        {
            // Works like Solver but returns null instead of "-" when no name is set.
            get => !string.IsNullOrEmpty(_requester) ? (!string.IsNullOrEmpty(RequesterAccount) ? _requester + ", " + RequesterAccount : _requester) : null;
            set => _requester = value;
        }

        public string RequesterAccount { get; set; }

        /// <summary>
        /// Returns the raw name without the account, which is an empty string until a value is set.
        /// </summary>
        public string RequesterWithNoAccount => _requester;

        public string RequestTag { get; set; }

        public string State { get; set; }

        public string SectionName { get; set; }

        public string RequesterPortraitHash { get; set; }
    }
}
