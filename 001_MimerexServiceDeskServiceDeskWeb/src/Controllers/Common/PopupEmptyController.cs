/*
 * Renders the PopupEmpty view with a model built from the request's id, page, refreshAllRows and
 * suggestFieldType values.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    [AccessAuthorize(RequiredModules = AccessAuthorizeAttribute.ModulesCombination.SDorAM)]
    public class PopupEmptyController : Infrastructure.Controller
    {
        #region constructors

        public PopupEmptyController()
            : base("", AppIds.SD)
        {
        }

        #endregion

        #region actions

        /// <summary>
        /// Every parameter is optional. When one is absent it falls back to 0, null, false or null,
        /// and that default goes into the model unchanged.
        /// </summary>
        public ActionResult Index(int id = default(int), string page = default(string), bool refreshAllRows = default, string suggestFieldType = default)
        {
            var model = new PopupEmptyModel()
            {
                Id = id,
                Page = page,
                RefreshAllRows = refreshAllRows,
                SuggestFieldType = suggestFieldType
            };

            // The view name is given explicitly because this action is Index, which would
            // otherwise resolve to an Index view.
            return View("PopupEmpty", model);
        }

        #endregion
    }
}
