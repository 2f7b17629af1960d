using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM
{
    /// <summary>
    /// Object types (classes of objects, tblClass).
    /// </summary>
    public static class ObjectType
    {
        /// <summary>
        /// The object template new objects of the class start from; null when the class has none.
        /// </summary>
        public static int? GetDefaultTemplateId(int classId)
        {
            return new ObjectTypeRepository().GetTemplateNodeId(classId);
        }
    }
}
