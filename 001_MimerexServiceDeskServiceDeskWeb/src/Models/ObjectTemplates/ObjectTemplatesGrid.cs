/*
 * Lists object templates by reusing the object grid's columns, saved state and query building, and
 * adds a filter so selects return only template objects. The parameterless constructor turns on
 * highlighting, sets the AM profile type, declares the columns and loads saved state, in that
 * order. Initial loads, built callback responses and "select" callbacks all use
 * ObjectTemplatesSelectResponse, whose FormatQuery adds the isTemplate condition after the base
 * query is formed.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.WebGrid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ObjectTemplates
{
    public class ObjectTemplatesGrid : ObjectsGrid
    {
        /// <summary>
        /// Name of the saved grid state that the parameterless constructor passes to the base grid.
        /// </summary>
        public const string PROFILE_NAME = "Console\\CNodeListCtrl.State.Objects";
        const string COLUMN_PREFIX = "K_";

        public ObjectTemplatesGrid()
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Unlike the parameterless constructor, this one does not declare columns or load state,
        /// so the grid holds only what the base constructor sets up.
        /// </summary>
        public ObjectTemplatesGrid(string name) : base(name)
        {

        }

        public ObjectTemplatesGrid(Dictionary<string, string> additionalData) : this()
        {
            ProfileType = GridProfileType.AM;
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // Get the response
            ObjectTemplatesSelectResponse resp = new ObjectTemplatesSelectResponse(this, ctx);

            // Execute the response
            resp.Execute();

            return resp;
        }

        /// <summary>
        /// Builds the response without executing it, unlike InitialSelect, which executes before
        /// returning.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ObjectTemplatesSelectResponse(model, this, ctx);

        }

        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model gives a null response, and so does any callback name other than
            // "select", so callers must handle null.
            if (model == null) { return resp; }

            if (model.callback == "select")
            {
                resp = new ObjectTemplatesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void LoadDefaultState()
        {
            // Restores the default layout from a localized state string instead of a saved
            // profile.
            LoadState(GetStateString(Localization.AM_ObjectTemplatesGrid_StateString));
        }

        public class ObjectTemplatesSelectResponse : ObjectsSelectResponse
        {
            public ObjectTemplatesSelectResponse(ObjectTemplatesGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public ObjectTemplatesSelectResponse(CallbackModel model, ObjectTemplatesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                base.FormatQuery();
                // Runs after the base query is formed and adds one boolean where-parameter,
                // isTemplate = true.
                _whereParameters.Add("isTemplate", true, DbType.Boolean);
            }
        }
    }
}
