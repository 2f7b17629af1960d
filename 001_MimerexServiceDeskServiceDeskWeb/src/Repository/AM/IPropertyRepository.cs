/*
 * Declares the property store contract. It reads a tblProperty by id or by object and kind,
 * creates and updates it, and removes it, with logging as a separate call. It converts the named
 * properties of a kind to date or float, and recalculates object names for one object, a subtree
 * or a list of ids passed as one string.
 */
using Mimerex.API.Common.Model.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IPropertyRepository
    {
        tblProperty GetById(int propertyId);

        tblProperty GetByObjectId(int objectId, int kindId);

        void spConvertPropertiesToDate(int kindId, string name);

        void spConvertPropertiesToFloat(int kindId, string name);

        bool IsPropertyFilledOnAnyObject(int propertyId);

        void LogRemove(int objectId, int kindId, int personId);

        void Remove(int propertyId);

        void RemoveUnify(int objectId, int kindId);

        void EditUnify(int objectId);

        void AddUnify(int objectId);

        void UpdatePropCache_Global();

        void RecalcNameOrder_Type(int objectId);

        void Update(tblProperty dbModel);

        int Create(tblProperty dbModel);

        void RecalcObjectNameSubtree(int objectId);

        void RecalcObjectName(int objectId);
        
        void RecalcObjectNameList(string objectIds);
    }
}
