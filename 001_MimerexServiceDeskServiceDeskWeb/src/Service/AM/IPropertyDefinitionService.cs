using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Manages property definitions (kinds): their rights, value lists, value checks, usage and
    /// deletion.
    /// </summary>
    public interface IPropertyDefinitionService
    {
        /// <summary>
        /// Gets object kind by id
        /// </summary>
        tblKind GetById(int kindId);

        /// <summary>
        /// Gets kind security
        /// </summary>
        IEnumerable<ObjectKindSecurityListItem> GetKindSecurity(int kindId);

        /// <summary>
        /// Gets object kind classes
        /// </summary>
        IEnumerable<ObjectKindListItem> GetKindUsage(int kindId);

        /// <summary>
        /// Gets kind value check required object
        /// </summary>
        IEnumerable<ObjectKindListItem> GetKindValueCheckRequiredObjects(int kindId);

        /// <summary>
        /// Gets kind value check settings
        /// </summary>
        KindValueCheckType GetKindValueCheckSettings(int kindId);

        /// <summary>
        /// Gets value list values of the kind
        /// </summary>
        IEnumerable<tblKindValue> GetValueListValues(int kindId);

        /// <summary>
        /// Gets kind data types
        /// </summary>
        IEnumerable<KindDataType> GetKindDataTypes();

        /// <summary>
        /// Creates or updates Kind in tblKind
        /// </summary>
        int CreateOrUpdate(PropertyDefinitionEditModel model);

        /// <summary>
        /// Gets KindRight entity
        /// </summary>
        KindRight GetKindRight(int kindRightId);

        /// <summary>
        /// Creates or updates KindRight entity
        /// </summary>
        void CreateOrUpdateKindRight(KindRight model);

        /// <summary>
        /// Deletes KindRights
        /// </summary>
        void DeleteKindRights(IEnumerable<int> ids);

        /// <summary>
        /// Updates kind value checker settings
        /// </summary>
        void UpdateValueCheck(PropertyDefinitionValueCheckModel model);

        /// <summary>
        /// Gets PropertyKinds list suitable for suggestion
        /// </summary>
        IEnumerable<object> SuggestPropertyKinds(string sample);

        /// <summary>
        /// Updates kind value list in tblKindValue
        /// </summary>
        void UpdateValueList(PropertyDefinitionValueListModel model);

        /// <summary>
        /// Checks if property name already exists
        /// </summary>
        bool NameOfPropertyAlreadyExists(int kindId, string name);

        /// <summary>
        /// Gets the backup name of the kind
        /// </summary>
        string GetBackUpName(int kindId);

        /// <summary>
        /// Returns a bool instead of throwing, so callers must check it to know whether the kind
        /// was removed.
        /// </summary>
        bool Delete(int kindId);
    }
}
