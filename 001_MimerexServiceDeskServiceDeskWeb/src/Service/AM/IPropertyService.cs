using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Reads and changes single property values attached to objects; a property is addressed by its
    /// own id or by object id plus kind id.
    /// </summary>
    public interface IPropertyService
    {
        /// <summary>
        /// Gets property by its id
        /// </summary>
        tblProperty GetById(int propertyId);

        /// <summary>
        /// Gets property by object id
        /// </summary>
        tblProperty GetByObjectId(int objectId, int kindId);

        /// <summary>
        /// Removes selected properties
        /// </summary>
        void Remove(int propertyId, bool forceRemove);

        /// <summary>
        /// Edits properties
        /// </summary>
        void Edit(int propertyId, string value, int? order, bool inheritable, bool mandatory);

        /// <summary>
        /// Adds propery to table
        /// </summary>
        void Add(int objectId, int kindId, string value, int? order, bool inheritable, bool mandatory);

        /// <summary>
        /// Checks if property is mandatory on object
        /// </summary>
        bool IsMandatoryOnObject(int kindId, int objectId);
    }
}
