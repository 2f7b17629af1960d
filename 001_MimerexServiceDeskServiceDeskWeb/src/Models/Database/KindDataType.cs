/*
 * Maps dbo.KindDataType rows, each an id and a name, and fixes the ids 1 to 4 in DataTypeId. Kind
 * casts its KindDataTypeId to that enum to choose the SqlDbType for values of a kind.
 */
using Dapper.Contrib.Extensions;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    [Table("dbo.KindDataType")]
    public class KindDataType
    {
        public virtual string DataTypeName { get; set; }

        [Key]
        public virtual int KindDataTypeId { get; set; }

        /// <summary>
        /// These IDs refer to values in table dbo.KindDataType
        /// </summary>
        public enum DataTypeId
        {
            Text = 1,
            Date = 2,
            Number = 3,
            User = 4
        }
    }
}
