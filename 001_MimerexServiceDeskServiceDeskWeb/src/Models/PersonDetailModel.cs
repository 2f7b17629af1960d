/*
 * Builds the detail view header for one person. It fills the base detail fields and loads the
 * person through PersonDetailsModel. It answers 404 when no person comes back, and 403 when a
 * requester-only user opens a person from another account.
 */
using Mimerex.API;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Detail;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Ticket;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using System;
using System.Net;
using System.Web;
using System.Web.Helpers;
using System.Web.Management;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class PersonDetailModel : DetailBaseModel
    {
        #region Properties
        public int? TicketId { get; set; }
        public int? ActId { get; set; }
        #endregion

        #region Constructors
        public PersonDetailModel(int? id, string tab, int? ticketId, int? actId)
        {
            // A null id becomes an empty string here, which the fallback further down relies on.
            Id = id.ToString();
            EmptyDetailIconName = "Contact";
            EmptyDetailText = Localization.ChoosePersonYouWantToWorkWith;
            Type = DetailType.Person;
            Tab = tab;

            TicketId = ticketId;
            ActId = actId;

            // ticketId and actId are passed along, so the lookup can resolve a person even when id
            // is null.
            PersonDetailsModel model = PersonDetailsModel.Get(id, ticketId, actId);
            if (model.PersonDetail == null)
                throw new CustomHttpException(System.Net.HttpStatusCode.NotFound);

            // The account check applies only to users who are nothing but requesters. Other roles
            // may view people from any account.
            if (PersonPrincipal.CurrentPerson.liAccountId != model.PersonDetail.liAccountId && PersonPrincipal.CurrentPerson.IsOnlyRequester())
                throw new CustomHttpException(System.Net.HttpStatusCode.Forbidden, Localization.AccessDenied);
            // When no id was given, the id of the person that the details query found is used, so
            // later links point at a real record.
            if (String.IsNullOrEmpty(Id)) Id = model.PersonDetail.iPersonId.ToString();
            
            Name = model.PersonDetail.sPerson;
        }
        #endregion
    }
}
