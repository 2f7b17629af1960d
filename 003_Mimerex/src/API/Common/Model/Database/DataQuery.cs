using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// A data query of the administration: a SELECT that the persons and roles granted it
    /// (DataQueryPermission) may run. ErrorMessage holds the error of its last trial run; a query
    /// with an error is not offered.
    /// </summary>
    [Table("DataQuery")]
    public class DataQuery
    {
        [Key]
        public int id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SqlQuery { get; set; }
        public bool Hidden { get; set; }
        public bool IsEnabled { get; set; }
        public string ErrorMessage { get; set; }
    }
}
