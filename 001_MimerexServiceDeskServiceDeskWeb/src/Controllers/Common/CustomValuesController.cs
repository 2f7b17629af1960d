/*
 * Returns JSON that either suggests values or resolves submitted values for a custom column. Type
 * "suggestion" asks ColumnValueWithCustom for up to top matches. Type "value" splits the query and
 * looks up each piece, by text for string columns and by numeric id otherwise. Any other Type ends
 * in a BadRequest CustomHttpException.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using System.Collections.Generic;
using System.Net;
using System.Web.Mvc;
using System.Web.SessionState;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers.Common
{
    public class CustomValuesController : Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Controller
    {
        public CustomValuesController() : base("", AppIds.SD)
        {
        }

        [AllowAnonymous]
        [ActionSessionState(SessionStateBehavior.ReadOnly)]
        public JsonResult Suggest(CustomValuesSuggestQuery model, int top = 100)
        {
            if (model.Type == "suggestion")
            {
                return Json(ColumnValueWithCustom.SuggestValues(model.ColumnId, model.SectionId, model.Query, top));
            }
            else if (model.Type == "value")
            {
                var result = new List<tColumnValue>();
                if (!string.IsNullOrEmpty(model.Query))
                {
                    // Only the first Delimiter character splits the query, so "a;b;c" with ";"
                    // gives a, b and c.
                    var values = model.Query.Split(new[] { model.Delimiter[0] });
                    foreach (var value in values)
                    {
                        tColumnValue columnValue = null;
                        if (model.ColumnType == "string")
                        {
                            columnValue = ColumnValueWithCustom.Get(model.ColumnId, value);
                            // Text with no stored match is still returned, wrapped in a new
                            // tColumnValue whose four text fields all equal that text, so typed
                            // values are kept.
                            if (columnValue == null)
                                result.Add(new tColumnValue
                                {
                                    mColumnValue = value,
                                    ColumnValueShort = value,
                                    LocalizedColumnValue = value,
                                    LocalizedColumnValueShort = value
                                });
                            else
                                result.Add(columnValue);
                        }
                        else
                        {
                            // Here each piece must be an integer id, and ids with no stored value
                            // are left out.
                            columnValue = ColumnValue.Get(int.Parse(value));
                            if (columnValue != null)
                                result.Add(columnValue);
                        }
                    }
                }
                // A null or empty query returns an empty JSON array.
                return Json(result);
            }
            throw new CustomHttpException(HttpStatusCode.BadRequest, string.Format("Unrecognized ticket type {0}", model.Type));
        }
    }
}
