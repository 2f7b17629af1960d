/*
 * Decides which person a detail page shows and which contact data it displays. Get checks its
 * inputs in priority order: ticket id, then act id, then an explicit person id, then the signed-in
 * user. For a ticket or act, it copies the contact snapshot stored on that record over the loaded
 * person's fields. PersonDetailHeaderModel turns the result into the header's name, chat flag and
 * absolute link.
 */
using Mimerex.API.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper.Contrib.Extensions;
using System.Net;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonDetailsModel
    {
        public tPerson PersonDetail { get; set; }

        public static PersonDetailsModel Get(int? id, int? ticketId, int? actId)
        {
            var model = new PersonDetailsModel();
            tPerson person = null;

            // When several ids are given, ticketId wins, then actId, then id.
            if (ticketId.HasValue)
            {
                tHdTicket ticket = null;

                using (var scope = ConnectionScope.Get())
                {
                    ticket = tHdTicket.Get(ticketId.Value);
                    if (ticket == null)
                    {
                        // An unknown ticket or act id ends the request with 404 Not Found.
                        throw new CustomHttpException(HttpStatusCode.NotFound);
                    }

                    person = tPerson.Get(ticket.liHdTicketUserPersonId);

                    // Only the returned object is changed, so the page shows the contact details
                    // as they were recorded on the ticket. Nothing here writes these values back.
                    person.sPerson = ticket.sHdTicketUser;
                    person.sPersonEmail = ticket.sHdTicketUserEmail;
                    person.sPersonPhone = ticket.sHdTicketUserPhone;
                    person.mPersonContact = ticket.mHdTicketUserContact;
                    person.sPersonMobile = ticket.sHdTicketUserMobile;
                    person.sPersonOffice = ticket.sHdTicketUserOffice;
                    person.sPersonDepartment = ticket.sHdTicketUserDepartment;
                    person.sPersonWorkPosition = ticket.sHdTicketUserWorkPosition;
                    person.sPersonCompany = ticket.sHdTicketUserCompany;
                    person.Email2 = ticket.UserEmail2;
                    person.Phone2 = ticket.UserPhone2;
                }
            }
            else if (actId.HasValue)
            {
                var act = default(tAct);
                using (var scope = ConnectionScope.Get())
                {
                    act = scope.Connection.Get<tAct>(actId.Value, scope.Transaction);
                    if (act == null)
                    {
                        throw new CustomHttpException(HttpStatusCode.NotFound);
                    }
                    // An act without a sender person shows the system person, and the act's sender
                    // fields are not copied onto it.
                    if (act.liActFromPersonId != null)
                    {
                        person = scope.Connection.Get<tPerson>(act.liActFromPersonId, scope.Transaction);
                        person.sPerson = act.sActFrom;
                        person.sPersonEmail = act.sActFromEmail;
                        person.sPersonPhone = act.sActFromPhone;
                        person.mPersonContact = act.mActFromContact;
                        person.sPersonMobile = act.sActFromMobile;
                        person.sPersonOffice = act.sActFromOffice;
                        person.sPersonDepartment = act.sActFromDepartment;
                        person.sPersonWorkPosition = act.sActFromWorkPosition;
                        person.sPersonCompany = act.sActFromCompany;
                    }
                    else
                    {
                        person = tPerson.GetSystemPerson();
                    }
                }
            }
            else if (id.HasValue && id.Value != 0 && id.Value != Mimerex.API.Common.Person.GetGuest().iPersonId)
            {
                person = tPerson.Get(id.Value);
            }
            else if (!id.HasValue || id.Value == 0)
            {
                if (PersonPrincipal.Current.IsOnlyTreeUser)
                {
                    // A tree-only user gets a transient person that carries only the node name, so
                    // iPersonId keeps its default value.
                    person = new tPerson { sPerson = PersonPrincipal.Current.UserNodeName };
                }
                else
                {
                    person = PersonPrincipal.CurrentPerson;
                }
            }

            model.PersonDetail = person;
            return model;
        }
    }

    public class PersonDetailHeaderModel : Detail.DetailBaseHeaderInfoModel
    {
        public tPerson PersonDetail { get; set; }
        public bool ShowStartChat { get; set; }

        public PersonDetailHeaderModel(PersonDetailsModel model)
        {
            Path = "~/Views/Person/Detail/_Header.cshtml";
            Name = model.PersonDetail.sPerson;
            PersonDetail = model.PersonDetail;
            // Chat is offered only when the setting is enabled and the person's IsFromAad flag is
            // set.
            ShowStartChat = DbProperty.WebApp_StartChatEnabled && model.PersonDetail.IsFromAad;

            var helper = new System.Web.Mvc.UrlHelper(HttpContext.Current.Request.RequestContext);
            // Builds an absolute URL using the current request's scheme, unlike the relative tab
            // URLs.
            Url = helper.Action("Detail", "Person", new { id = model.PersonDetail.iPersonId }, HttpContext.Current.Request.Url.Scheme);
        }
    }
}
