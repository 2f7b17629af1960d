using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    /// <summary>
    /// The id column is a byte, so mark ids range from 0 to 255.
    /// </summary>
    [Table("dbo.ActMark")]
    public class ActMark
    {
        [Key]
        public virtual byte id { get; set; }

        public virtual string Name { get; set; }

        /// <summary>
        /// These IDs refer to values in table dbo.ActMark
        /// </summary>
        public enum ActMarkId
        {
            Important = 1,
            RequestSolution = 2,
            RequestResolution = RequestSolution
        }
    }
}
