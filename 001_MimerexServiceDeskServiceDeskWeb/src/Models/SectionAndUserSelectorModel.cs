/*
 * Holds the section and requester choice for a new-ticket form, filled from request parameters.
 * The HttpContextBase constructor reads the section, requester, linked ticket, relation, objects
 * and requested-for values, and builds the FAQ sets for the chosen section. The RequesterPerson
 * and liHdTicketUserPersonId setters keep each other in sync by writing each other's backing field
 * directly. Each also updates UnregisteredUser, so which property is assigned last decides the
 * final state.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class SectionAndUserSelectorModel
    {

        /// <summary>
        /// Set only when no requester parameter was supplied and the current person became the
        /// requester; it is exposed through IsServiceCatalog.
        /// </summary>
        protected bool ServiceCatalog;

        public bool ShowFAQ = true;

        /// <summary>
        /// These assignments go through the property setters, so liHdTicketUserPersonId = 0 also
        /// clears the requester to null.
        /// </summary>
        public SectionAndUserSelectorModel
            ()
        {
            this.UnregisteredUser = false;
            this.liHdTicketUserPersonId = 0;
            this.liHdTicketHdSectionId = 0;
            this.LinkedTicketId = 0;
            this.RelCompositeId = 0;
            this.relation = null;

            this.RequestedForEnabled = false;
            this.RequestedForSuggestionHelper = null;
        }

        public SectionAndUserSelectorModel
            (HttpContextBase Context)
            : this()
        {
            int paramId;
            // A missing, non-numeric or non-positive sectionId leaves the section at 0, and the
            // FAQ sets below are then built for 0.
            if (int.TryParse(Context.Request.Params["sectionId"], out paramId) && paramId > 0)
            {
                this.liHdTicketHdSectionId = paramId;
            }

            FAQModelWrapper = new FAQModelWrapper();
            FAQModelWrapper.knowledgeFaqSet = new KnowledgeFAQSet(this.liHdTicketHdSectionId);
            FAQModelWrapper.newsFaqSet = new NewsFAQSet(this.liHdTicketHdSectionId);

            // GetValues(...)[0] takes the first value when the parameter appears several times,
            // and only the exact lowercase string "true" sets the flag.
            this.UnregisteredUser = Context.Request.Params["UnregisteredUser"] != null && Context.Request.Params.GetValues("UnregisteredUser")[0] == "true";

            // Requester priority is the guest flag, then liHdTicketUserPersonId, then personId,
            // then the current person. The two id parameters use int.Parse, so a non-numeric value
            // throws FormatException. A positive id assigned here also overwrites UnregisteredUser
            // with that person's guest flag.
            if (this.UnregisteredUser)
            {
                this.liHdTicketUserPersonId = tPerson.GetGuestPersonId();
            }
            else if (!string.IsNullOrEmpty(Context.Request.Params["liHdTicketUserPersonId"]))
            {
                this.liHdTicketUserPersonId = int.Parse(Context.Request.Params["liHdTicketUserPersonId"]);
            }
            else if (!string.IsNullOrEmpty(Context.Request.Params["personId"]))
            {
                this.liHdTicketUserPersonId = int.Parse(Context.Request.Params["personId"]);
            }
            else
            {
                this.RequesterPerson = PersonPrincipal.CurrentPerson;
                ServiceCatalog = true;
            }

            int linkedTicketId;
            if (int.TryParse(Context.Request.Params["linkedTicketId"], out linkedTicketId) && linkedTicketId > 0)
            {
                this.LinkedTicketId = linkedTicketId;
            }

            int relCompositeId;
            if (int.TryParse(Context.Request.Params["relCompositeId"], out relCompositeId) && relCompositeId > 0)
            {
                this.RelCompositeId = relCompositeId;
            }

            // The relation is loaded only when a linked ticket exists, but it is looked up by
            // RelCompositeId, which stays 0 when relCompositeId is absent.
            if (LinkedTicketId > 0)
            {
                relation = RelationModel.GetByCompositeId(RelCompositeId);
            }

            this.Objects = Context.Request.Params["objects"];

            this.RequestedForEnabled = Context.Request.Params["RequestedForEnabled"] != null && Context.Request.Params.GetValues("RequestedForEnabled")[0] == "true";
            int requestedForSuggestionHelper;
            // TryParse checks for a positive number, and int.Parse then re-reads the same string,
            // so both yield the same value.
            if (int.TryParse(Context.Request.Params["RequestedForSuggestionHelper"], out requestedForSuggestionHelper) && requestedForSuggestionHelper > 0)
            {
                this.RequestedForSuggestionHelper = int.Parse(Context.Request.Params["RequestedForSuggestionHelper"]);
            }
            else
            {
                this.RequestedForSuggestionHelper = null;
            }
        }
        protected tPerson _RequesterPerson;
        public tPerson RequesterPerson
        {
            get => _RequesterPerson;
            // Writes the id's backing field instead of the property, so the person is not
            // reloaded. An iPersonId of 0 or less marks the requester as unregistered. Assigning
            // null clears the id but leaves UnregisteredUser unchanged.
            set
            {
                _RequesterPerson = value;
                if (value != null)
                {
                    _liHdTicketUserPersonId = value.iPersonId;
                    if (value.iPersonId > 0)
                    {
                        UnregisteredUser = false;
                    }
                    else
                    {
                        UnregisteredUser = true;
                    }
                }
                else
                {
                    _liHdTicketUserPersonId = 0;
                }
            }
        }

        public bool UnregisteredUser
        {
            get;
            set;
        }

        public FAQModelWrapper FAQModelWrapper;

        protected int _liHdTicketUserPersonId;
        [Display(Name = "Requester", ResourceType = typeof(Localization))]
        public int liHdTicketUserPersonId
        {
            get => _liHdTicketUserPersonId;
            set
            {
                // A positive id loads the person through tPerson.Get on every assignment and takes
                // UnregisteredUser from bPersonGuest. Zero or a negative value clears the
                // requester and leaves UnregisteredUser as it was.
                _liHdTicketUserPersonId = value;
                if (value > 0)
                {
                    _RequesterPerson = tPerson.Get(value);
                    UnregisteredUser = _RequesterPerson.bPersonGuest;
                }
                else
                {
                    _RequesterPerson = null;
                }
            }
        }

        [Display(Name = "Service", ResourceType = typeof(Localization))] public int liHdTicketHdSectionId { get; set; }
        public int LinkedTicketId { get; set; }
        public int RelCompositeId { get; set; }
        public string Objects { get; set; }

        public RelationModel relation = null;

        public bool RequestedForEnabled { get; set; }

        public int? RequestedForSuggestionHelper { get; set; }

        public bool ShowRequestedFor(int personId)
        {
            return tPerson.IsPersonTicketRequesterAuthority(personId);
        }

        /// <summary>
        /// Builds "ticket (tag)" from the linked ticket's sHdTicket and sHdTicketMessageTag, or
        /// returns an empty string when no ticket is linked.
        /// </summary>
        public string getLinkedTicketTagName()
        {
            if (LinkedTicketId > 0)
            {
                tHdTicket tt = tHdTicket.Get(LinkedTicketId);
                return tt.sHdTicket + " (" + tt.sHdTicketMessageTag + ")";
            }

            return string.Empty;
        }

        public bool IsServiceCatalog()
        {
            return ServiceCatalog;
        }
    }
}
