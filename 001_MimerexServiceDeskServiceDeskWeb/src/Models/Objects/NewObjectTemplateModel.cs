/*
 * Carries form values for a new object template; TemplateId and ParentId may be null, and
 * ObjectType starts non-null.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    public class NewObjectTemplateModel
    {
        public int? TemplateId { get; set; }
        public bool CreateNewObjectType { get; set; }
        public int? ParentId { get; set; }
        public ObjectTypeModel ObjectType { get; set; } = new ObjectTypeModel();
    }
}
