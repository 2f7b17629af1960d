/*
 * Carries form values for editing object templates. CanEditObjectType starts true, and ObjectType
 * starts as an empty, non-null ObjectTypeModel.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects
{
    public class EditObjectTemplateModel
    {
        public bool CanEditObjectType { get; set; } = true;
        public int TypeId { get; set; }
        public string TemplateIds { get; set; }
        public bool Multiselect { get; set; }
        public bool DefaultTemplate { get; set; }
        public bool CreateNewObjectType { get; set; }
        public ObjectTypeModel ObjectType { get; set; } = new ObjectTypeModel();
    }
}
