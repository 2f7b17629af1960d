namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// A data query of the administration (table DataQuery, read and written through the API's
    /// Mimerex.API.Common.Model.Database.DataQuery); the built-in examples derive from it.
    /// </summary>
    public class DataQuery
    {
        public int id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SqlQuery { get; set; }
        public bool Hidden { get; set; }
        public bool IsEnabled { get; set; }
        public string ErrorMessage { get; set; }
    }
}
