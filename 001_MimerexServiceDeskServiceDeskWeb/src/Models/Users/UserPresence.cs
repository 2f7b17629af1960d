/*
 * Wraps one user's Microsoft Graph presence for display. GetPresenceForUser asks a
 * UserPresenceService for the user's presence and applies the requested size and inline layout to
 * the result. The service builds instances through the Presence constructor, which parses Graph's
 * activity and availability strings into enums. GetClasses, ClassName and Title then turn Size,
 * Inline and Availability into class names and localized text. An instance built with no arguments
 * has Show false, which marks presence as not shown.
 */
using System;
using System.Web;
using Microsoft.Graph.Models;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Users
{
    public class UserPresence
    {
        public bool Show { get; set; }

        public string Id { get; set; }

        public int Size { get; set; }

        public bool Inline { get; set; }

        public PresenceAvailability Availability { get; set; }

        public Activity Activity { get; set; }

        /// <summary>
        /// Reads nothing from the current instance. It returns either the service's result or a new
        /// hidden instance. Size and Inline are set only when presence was found, so the fallback
        /// keeps Show false and Size 0.
        /// </summary>
        public UserPresence GetPresenceForUser(string azureObjectId, int size, bool inline = false)
        {
            Service.SD.Implementation.UserPresenceService service = new Service.SD.Implementation.UserPresenceService();
            
            var presence = service.GetUserPresence(azureObjectId);
            if (presence != null)
            {
                presence.Size = size;
                presence.Inline = inline;
            }
            else
            {
                presence = new UserPresence();
            }

            return presence;
        }

        public UserPresence()
        {
            this.Show = false;
        }

        /// <summary>
        /// presence must not be null, because its members are read directly. Both strings are
        /// parsed case-insensitively. A value that fails to parse leaves that property at its enum
        /// default, yet Show is still set to true.
        /// </summary>
        public UserPresence(string azureObjectId, Presence presence)
        {
            this.Id = azureObjectId;

            if(Enum.TryParse(presence.Activity, true, out Activity activity)) 
            {
                this.Activity = activity;
            }

            if(Enum.TryParse(presence.Availability, true, out PresenceAvailability availability))
            {
                this.Availability = availability;
            }

            this.Show = true;
        }

        /// <summary>
        /// Only sizes 24, 49 and 96 have a size class. For example, Size 49 with Inline true gives
        /// "presence-medium presence-inline". Size 0 with Inline true gives " presence-inline",
        /// with the leading space.
        /// </summary>
        public string GetClasses()
        {
            var classSize = String.Empty;

            switch (this.Size)
            {
                case 24:
                    classSize = "presence-small";
                    break;
                case 49:
                    classSize = "presence-medium";
                    break;
                case 96:
                    classSize = "presence-big";
                    break;
                default:
                    break;
            }

            var classInline = this.Inline ? " presence-inline" : "";

            return classSize + classInline;
        }

        /// <summary>
        /// Some states share a class: BeRightBack and BusyIdle both give "oof", and AvailableIdle
        /// gives "online-oof". Any availability not listed gives an empty string.
        /// </summary>
        public string ClassName
        {
            get
            {
                switch (this.Availability)
                {
                    case PresenceAvailability.Available:
                        return "available";
                    case PresenceAvailability.AvailableIdle:
                        return "online-oof";
                    case PresenceAvailability.Away:
                        return "away";
                    case PresenceAvailability.BeRightBack:
                        return "oof";
                    case PresenceAvailability.Busy:
                        return "busy";
                    case PresenceAvailability.BusyIdle:
                        return "oof";
                    case PresenceAvailability.DoNotDisturb:
                        return "do-not-disturb";
                    case PresenceAvailability.Offline:
                        return "offline";
                    case PresenceAvailability.PresenceUnknown:
                        return "unknown";
                    default:
                        return String.Empty;
                }
            }
        }

        /// <summary>
        /// Gives a localized label for each listed availability, in the same cases as ClassName.
        /// Any other value gives an empty string.
        /// </summary>
        public string Title
        {
            get
            {
                switch (this.Availability)
                {
                    case PresenceAvailability.Available:
                        return Resources.Localization.Available;
                    case PresenceAvailability.AvailableIdle:
                        return Resources.Localization.AvailableIdle;
                    case PresenceAvailability.Away:
                        return Resources.Localization.Away;
                    case PresenceAvailability.BeRightBack:
                        return Resources.Localization.BeRightBack;
                    case PresenceAvailability.Busy:
                        return Resources.Localization.Busy;
                    case PresenceAvailability.BusyIdle:
                        return Resources.Localization.BusyIdle;
                    case PresenceAvailability.DoNotDisturb:
                        return Resources.Localization.DoNotDisturb;
                    case PresenceAvailability.Offline:
                        return Resources.Localization.Offline;
                    case PresenceAvailability.PresenceUnknown:
                        return Resources.Localization.PresenceUnknown;
                    default:
                        return String.Empty;
                }
            }
        }
    }
}
