namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Mimerex.API.Common.Model.Database;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
	using Mimerex.API.SD;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
	using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
	using Dapper;

	/// <summary>
	/// Represents an admin edit work load model.
	/// </summary>
	public class EditWorkLoadModel : tWorkLoad
	{
		/// <summary>
		/// Gets or sets the starting object in model CustomDateTimeModel.
		/// </summary>
		public CustomDateTimeModel StartingDay { get; set; }

		/// <summary>
		/// Gets or sets the ending object in model CustomDateTimeModel.
		/// </summary>
		public CustomDateTimeModel EndingDay { get; set; }

		/// <summary>Initializes a new instance of the <see cref="EditWorkLoadModel"/> class.</summary>
		public EditWorkLoadModel()
		{ }

		/// <summary>Initializes a new instance of the <see cref="EditWorkLoadModel"/> class.</summary>
		/// <param name="id">Represents the id of the work load.</param>
		/// <param name="personId">Represents the id of the person to which this work load belongs.</param>
		public EditWorkLoadModel(int id, int personId)
        {
            iWorkLoadId = id;
            liPersonId = personId;
            // A new work load starts on today's date converted to UTC and has no end day until one
            // is chosen.
            StartingDay = new CustomDateTimeModel(DateTime.Today.ToUniversalTime(), false, false);
            EndingDay = new CustomDateTimeModel(null, false, false);
        }

        /// <summary>
        /// Gets all work loads for that personId.
        /// </summary>
        /// <param name="personId">Id of person.</param>
        /// <returns>Collection of AllUserWorkLoadsModel that has iWorkLoadId, dStart, dEnd.</returns>
        public static IEnumerable<AllUserWorkLoadsModel> GetAllWorkLoads(int personId)
        {
            var workLoads = new List<AllUserWorkLoadsModel>();
            using (var tenant = ConnectionScope.Get())
            {
	            // Every work load of the person is returned unordered, with dEnd exactly as
	            // stored, so it is the exclusive end day.
	            workLoads = tenant.Connection.Query<AllUserWorkLoadsModel>(
					"select iWorkLoadId, dStart, dEnd from tWorkLoad where liPersonId = @personId",
					new { personId },
					tenant.Transaction).ToList();
            }

			return workLoads;
        }

		/// <summary>Loads an instance of this class containing just one work load.</summary>
		/// <param name="id">Identifies the work load.</param>
		/// <returns>An instance of this class.</returns>
		public static EditWorkLoadModel Get(int id)
        {
            var model = new EditWorkLoadModel();
            // An id of zero or less skips the database and returns an empty model with StartingDay
            // and EndingDay left null.
            if (id > 0)
            {
                using (var tenant = ConnectionScope.Get())
                {
                    model = tenant.Connection.Query<EditWorkLoadModel>(
                    "select * from  tWorkLoad where iWorkLoadId = @id",
                    new { id},
                    tenant.Transaction).SingleOrDefault();
                }
                // If no row matches the id, SingleOrDefault leaves model null and null is returned.
                if (model == null)
                {
                    return null;
                }
                model.StartingDay = new CustomDateTimeModel(model.dStart, false, false);
                // The stored end day is exclusive, so one day is taken off for display: a stored
                // end of 2 March shows as 1 March. A null end stays null and means no end day.
                model.EndingDay = new CustomDateTimeModel(model.dEnd.HasValue ? model.dEnd.Value.AddDays(-1) : (DateTime?)null, false, false);
            }

            return model;
        }

		/// <summary>Executes the action.</summary>
		/// <param name="model">An instance of EditWorkLoadModel.</param>
		public static void Execute(EditWorkLoadModel model)
        {
	        // A positive id means an existing row to update; zero or less means a new row to add.
	        if (model.iWorkLoadId > 0)
            {
                WorkLoad.Update(model);
            }
            else
            {
                WorkLoad.Add(model);
            }
        }
    }

    /// <summary>
    /// Collection of all person's work loads.
    /// </summary>
    public class AllUserWorkLoadsModel
    {
        /// <summary>
        /// Gets or sets the start day of the WorkLoad.
        /// </summary>
        public DateTime dStart { get; set; }

        /// <summary>
        /// Gets or sets the ending day of the WorkLoad.
        /// </summary>
        public DateTime? dEnd { get; set; }

        /// <summary>
        /// Gets or sets the ID of the work load.
        /// </summary>
        public int iWorkLoadId { get; set; }
	}
}
