/*
 * Declares data access for object types and their nodes: insert returning a new int id, update,
 * delete by nullable class id, and name and occurrence checks, where occurrence counts templates
 * by default. It also covers template lookup and default template marking, comparing and unifying
 * node properties with a template node, and computer checks. It logs type changes per node or in
 * bulk and makes bulk icon and property updates. Node ids come as IEnumerable<int>, except in
 * GetNodesToEdit, which takes them as one string.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using System.Collections.Generic;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IObjectTypeRepository
    {
        void UpdateNodeClass(int nodeId, int? iconId, int classId);
        void Update(ObjectTypeModel model);
        bool ClassNameExists(string className);
        int Insert(string name, bool computer);
        void Delete(int? classId);
        int ObjectTypeOccurence(int id, bool template = true);
        bool IsDefaultTemplate(int id);
        ObjectTypeModel GetById(int typeId);
        void UpdateDefaultTemplate(int typeId, int nodeId, bool isDefaultTeplate);
        int? GetTemplateNodeId(int typeId);
        IEnumerable<object> MissingPropertiesVsTemplate(int nodeId, int templateNodeId);
        void UnifyNodesPropertiesToTemplate(IEnumerable<int> nodeIds, int templateNodeId, int personId);
        bool IsComputer(int typeId);
        void LogTypeChange(int nodeId, int currentTypeId, int newTypeId, int personId);
        void RemoveLicAndDetForComputers(IEnumerable<int> nodeIds);
        IEnumerable<object> GetNodesToEdit(string nodeIds);
        bool AnyNonComputerNodes(IEnumerable<int> nodeIds);
        void UpdateProps(int typeId, IEnumerable<int> nodesToEditStr, bool isAMAdmin);
        IEnumerable<object> GetNodesForUnification(IEnumerable<int> nodesToEditStr, bool isAMAdmin);
        void SetNodesIcon(IEnumerable<int> nodeIds, int? templateIcon);
        void LogTypeChangeOnNodes(IEnumerable<int> nodeIds, int newTypeId, int personId);
    }
}
