using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// Represents the response which contains the possible-values for a column.
    /// </summary>
    public class GridColumnPossibleValuesCallbackResponse : CallbackResponse
    {
        private ControllerContext _ctx;

        /// <summary>
        /// The possible-values for the requested column.
        /// </summary>
        public IEnumerable<object> Values { get; private set; }

        /// <summary>
        /// Creates a new instance of <see cref="GridColumnPossibleValuesCallbackResponse"/>.
        /// </summary>
        /// <param name="model">The callback model.</param>
        /// <param name="grid">The requested grid.</param>
        /// <param name="ctx">The controller context. 
        /// Used to create a new instance of <see cref="SelectCallbackResponse"/> which will return the possible-values for the requested column.</param>
        public GridColumnPossibleValuesCallbackResponse(CallbackModel model, WebGrid grid, ControllerContext ctx) : base(model, grid)
        {
            _ctx = ctx;
        }

        public async override Task ExecuteAsync()
        {
            await TaskWithHttpContext.Run(Execute);
        }

        public override void Execute()
        {
            Values = GetPossibleValues();
        }

        /// <summary>
        /// Returns the possible-values for the requested column.
        /// </summary>
        private IEnumerable<object> GetPossibleValues()
        {
            // Without a controller context no select response can be built, so Values is null in
            // the JSON.
            if (_ctx is null) return null;

            // Possible values come from the grid's select response for the same model, so they
            // follow the same column and filter state as the grid data.
            SelectCallbackResponse res = _grid.GetSelCallRes(_model, _ctx);
            res.ExecuteForPossibleValues();

            return res.possibleValues;
        }
        
        /// <summary>
        /// Unlike the settings and share responses, this one never calls UpdateRequestedView, so
        /// the grid state and views are left unchanged.
        /// </summary>
        public override string GetJson()
        {
            return Serializer.Serialize(new
            {
                StateString,
                Values,
                ViewNewNotSaved,
                AdditionalParameters,
                Callback
            });
        }
    }
}
