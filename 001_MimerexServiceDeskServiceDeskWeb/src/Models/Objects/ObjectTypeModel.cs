/*
 * Holds an object type's name, optional icon id, computer flag and type id.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    public class ObjectTypeModel
    {
        public string Name { get; set; }
        public int? IconId { get; set; }
        public bool Computer { get; set; }

        public int TypeId { get; set; }
    }
}
