using Dapper.Contrib.Extensions;

namespace Mimerex.API.Common.Model.Database
{
    /// <summary>
    /// One colour of the custom theme of the web application (Name such as PrimaryColor, Value
    /// the colour).
    /// </summary>
    [Table("CustomThemeProperty")]
    public class CustomThemeProperty
    {
        [Key]
        public int id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
