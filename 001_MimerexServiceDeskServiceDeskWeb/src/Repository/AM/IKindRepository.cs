/*
 * Declares data access for tblKind records: loading one with its security and usage lists, listing
 * data types, and create, update and delete. It also suggests kinds by sample and changes order
 * and the all-required flag. NameAlreadyExist and KindWithThisOrderAlreadyExist take the kind id
 * together with the name or the nullable order. Other checks ask whether a kind serves as a value
 * list in another kind or is mandatory on an object.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;
using System.Collections.Generic;
using System.Web;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IKindRepository
    {
        tblKind GetById(int kindId);
        IEnumerable<ObjectKindSecurityListItem> GetKindSecurity(int kindId);
        IEnumerable<ObjectKindListItem> GetKindUsage(int kindId);
        IEnumerable<KindDataType> GetKindDataTypes();
        void Create(tblKind dbModel);
        void Update(tblKind dbModel);
        void UpdateRequiredValueType(int kindId, bool allRequired);
        IEnumerable<object> SuggestPropertyKinds(string sample);
        bool NameAlreadyExist(int kindId, string name);
        bool KindWithThisOrderAlreadyExist(int kindId, int? order);
        void UpdateOrderFromOrderUp(int? orderFrom);
        string GetBackUpName(int kindId);
        void Delete(int kindId);
        bool IsUsedAsValueListInAnotherKind(int kindId);
        bool IsMandatoryOnObject(int kindId, int objectId);  
    }
}
