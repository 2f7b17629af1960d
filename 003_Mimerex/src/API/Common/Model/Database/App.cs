using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>A custom application: a named set of scripts that can be enabled or blocked.</summary>
    [Table("Apps.App")]
    public class App
    {
        [Key]
        public int id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsEnabled { get; set; }
    }
}
