/*
 * Declares how a kind's value-check settings and mandatory classes are read, deleted and replaced.
 * Recalculation takes node ids as one string together with an all flag.
 */
using System.Collections.Generic;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface IRequiredClassKindRepository
    {
        KindValueCheckType GetKindValueCheckSettings(int kindId);

        IEnumerable<ObjectKindListItem> GetKindValueCheckRequiredObjects(int kindId);

        void DeleteMandatoryClasses(int kindId);

        void UpdateMandatoryClasses(IEnumerable<int> classIds, int kindId);
        
        void RecalcRequiredPropertyValueCheck(string nodeIds, bool all);
    }
}
