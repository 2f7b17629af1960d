/*
 * Holds what the shared portrait view needs to draw a person's or group's avatar: initials, a
 * color picked from the name, an optional photo id, size and presence. The constructor derives
 * initials, validity and color in a fixed order, and GetHtml renders the model through a throwaway
 * controller. GetPortraitCellData wraps this for grid cells, returning the rendered portrait HTML
 * (when one is wanted) together with the name.
 */
using Mimerex.API.Common;
using Mimerex.Context;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Person = Mimerex.API.Common.Person;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common
{
    public class PortraitModel
    {

        #region Private fields

        private string _name;

        #endregion

        #region Public properties

        /// <summary>
        /// The setter stores a full name; the getter takes the first letter or digit of each
        /// space-separated word, uppercased, and keeps at most two. "John Paul Smith" gives "JPS"
        /// and then "JP"; a one-word name gives one letter.
        /// </summary>
        public string Initials
        {
            get
            {
                if (string.IsNullOrEmpty(_name))
                {
                    return string.Empty;
                }

                List<string> parts = _name.Split(' ').ToList();

                string firstLetters = string.Empty;
                parts.ForEach(x => firstLetters += x.FirstOrDefault(y => char.IsLetterOrDigit(y)).ToString());

                firstLetters = firstLetters?.ToUpper();

                return firstLetters is not null and { Length: 1 } ? firstLetters : firstLetters?[..2] ?? "";
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Name and Initials are separate: Name keeps the text as given, while Initials is computed
        /// from the stored _name.
        /// </summary>
        public string Name { get; set; }

        public string Color { get; set; }

        public int? PortraitId { get; set; }

        public bool ShouldShowPortrait { get; set; }

        public bool IsPerson { get; set; }

        public bool InvalidInitials { get; set; }

        public string AddClass { get; set; }

        public int Size { get; set; }

        public bool OpensDetail { get; set; }

        public bool IsMainGroup { get; set; }

        public int? TicketId { get; set; }

        public int? ActId { get; set; }

        public UserPresence UserPresence { get; set; }

        public bool WithDevices { get; set; }

        #endregion

        #region Constructor

        public PortraitModel(string name, int portraitId, string addClass, bool shouldShow, int size = 64, 
            bool isPerson = true, bool invalidInitials = false, bool opensDetail = false, bool isMainGroup = false, 
            int? ticketId = null, int? actId = null, string userAzureObjectId = null)
        {
            this.Initials = name;
            this.Name = name;
            this.ShouldShowPortrait = shouldShow;
            this.AddClass = addClass;
            this.Size = size;
            this.IsPerson = isPerson;
            // Initials with no letter, such as those from a name made only of digits, are marked
            // invalid.
            this.InvalidInitials = invalidInitials || this.Initials == null || !this.Initials.Any(x => char.IsLetter(x));
            // Must come after IsPerson is set, because GetColorFromName picks its palette from
            // IsPerson.
            this.Color = GetColorFromName(name);
            this.OpensDetail = opensDetail;
            this.IsMainGroup = isMainGroup;

            var isGuest = portraitId == Person.GetGuest().iPersonId;
            if (!string.IsNullOrEmpty(userAzureObjectId))
            {
                UserPresence = new UserPresence().GetPresenceForUser(userAzureObjectId, this.Size);
            }

            // ActId takes precedence; TicketId is kept only when there is no ActId and the
            // portrait id is the guest person's id.
            if (actId != null)
            {
                this.ActId = actId;
            }
            else if(isGuest)
            {
                this.TicketId = ticketId;
            }

            this.PortraitId = portraitId;
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Maps the name's hash onto a palette index in the range 0 to the palette length minus
        /// one, with a smaller palette for non-persons. An empty or null name uses the empty
        /// string's hash, so all such portraits share one color.
        /// </summary>
        private string GetColorFromName(string name)
        {
            string[] colors = new string[] { "PinkRed10", "Red20", "Red10", "Orange20", "OrangeYellow20", "Green10", "Green20", "Cyan20", "Cyan30", "CyanBlue10", "CyanBlue20", "Blue10", "BlueMagenta30", "BlueMagenta20", "Magenta20", "Magenta10", "MagentaPink10", "Orange30", "Gray30", "Gray20" };
            string[] serviceColors = new string[] { "Red20", "Orange20", "OrangeYellow20", "Green10", "Cyan20", "CyanBlue10", "CyanBlue20", "Blue10", "BlueMagenta20", "Magenta20", "Gray30", "Gray20" };

            string init = string.Empty;
            init = string.IsNullOrEmpty(name) ? string.Empty : name;

            int countOfColors = IsPerson ? colors.Length : serviceColors.Length;

            int index = Math.Abs(init.GetHashCode()) % countOfColors;

            return !IsPerson ? serviceColors.ElementAt(index) : colors.ElementAt(index);
        }
        #endregion
        public string GetHtml()
        {
            // A temporary controller and route data exist only so the partial view can be rendered
            // to a string outside a normal action. Building HttpContextWrapper needs a current
            // HTTP request.
            var controller = new Infrastructure.Controller("", AppIds.Admin);

            RouteData routeData = new RouteData();
            routeData.Values.Add("action", "RenderPartialView");
            routeData.Values.Add("controller", "Controller");

            controller.ControllerContext = new ControllerContext(new HttpContextWrapper(System.Web.HttpContext.Current), routeData, controller);

            return controller.RenderPartialView("~/Views/Shared/_Portrait.cshtml", this, new ViewDataDictionary());
        }

        /// <summary>
        /// Grid cell of a group (or of a name that is no person): its initials and name.
        /// </summary>
        public static Dictionary<string, object> GetPortraitCellData(object adgUsernameOrName)
        {
            // Passes no person id (which becomes 0), no portrait hash and isPerson false, so a
            // portrait is rendered without a photo.
            return GetPortraitCellData(null, adgUsernameOrName, null, false, false);
        }

        public static Dictionary<string, object> GetPortraitCellData(
            object personId,
            object name, 
            object portraitHash, 
            bool? showTiles = null, 
            bool isPerson = true)
        {
            Dictionary<string, object> data = new();
            string nameString = name?.ToString();
            // When showTiles is true or the name is empty, no portrait is rendered; the name entry
            // is still added.
            if (showTiles != true && !string.IsNullOrEmpty(nameString))
            {
                // A person id that does not parse leaves the id at 0.
                int.TryParse(personId?.ToString(), out var personIdInt);

                var size = Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.CurrentUserSettings.SmallGridSize.Value ? "portrait-15" : "portrait-20";

                // A portrait photo is requested only when a portrait hash is present; the size
                // class follows the user's small-grid setting.
                PortraitModel portrait = new (nameString, personIdInt, size + " portrait-grid-cell-portrait-margin",  !string.IsNullOrEmpty(portraitHash?.ToString()), isPerson: isPerson);
                data.Add("portrait", portrait.GetHtml());
            }
            
            data.Add("name", nameString);
            
            return data;
        }
    }
}
