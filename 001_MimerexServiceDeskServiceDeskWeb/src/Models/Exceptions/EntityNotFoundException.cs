/*
 * An HTTP 404 exception whose message is the localized EntityNotFoundException format filled with
 * the entity id, which EntityId also keeps.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions
{
    public class EntityNotFoundException : HttpException
    {
        public int EntityId { get; set; }

        public EntityNotFoundException(int entityId) : base(404, String.Format(Localization.EntityNotFoundException, entityId))
        {
            EntityId = entityId;
        }
    }
}
