using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM
{
    /// <summary>
    /// Software licence maintenance: products, assignments, documents, relations and suggestions.
    /// </summary>
    public interface ISoftwareLicenseService
    {
        /// <summary>
        /// Adds products
        /// </summary>
        void AddProducts(SoftwareLicenseAddProductsModel model);

        /// <summary>
        /// Creates or updates software license
        /// </summary>
        void CreateOrUpdate(SoftwareLicenseEditModel model);

        /// <summary>
        /// Deletes software licenses
        /// </summary>
        SoftwareLicenseDeleteResult Delete(IEnumerable<int> ids);

        /// <summary>
        /// Edits assignment multi
        /// </summary>
        void EditAssignmentMulti(AssignLicenseMultiEditModel model);

        /// <summary>
        /// Gets assigned licenses count
        /// </summary>
        int GetAssignedLicesesCount(int id);

        /// <summary>
        /// Gets assignment by id
        /// </summary>
        tblLicHistItem GetAssignmentById(int assignmentId);

        /// <summary>
        /// Gets assignment rows count
        /// </summary>
        int GetAssignmentRowsCount(int id);

        /// <summary>
        /// Gets assignments
        /// </summary>
        IEnumerable<tblLicHistItem> GetAssignments(IEnumerable<int> assignmentsIds);

        /// <summary>
        /// Gets available count
        /// </summary>
        int GetAvailableCount(SoftwareLicenseModel model);

        /// <summary>
        /// Gets documents count
        /// </summary>
        int GetDocumentsCount(int id);

        /// <summary>
        /// Gets organizations user has rights to
        /// </summary>
        IEnumerable<int> GetOrganizationsUserHasRightsTo(bool modify);

        /// <summary>
        /// Gets linked product
        /// </summary>
        LicDowngrade GetLinkedProduct(int licenseId, int productId);

        /// <summary>
        /// Gets products count
        /// </summary>
        int GetProductsCount(int id);

        /// <summary>
        /// Checks is activation key is already used
        /// </summary>
        bool IsActivationKeyAlreadyUsed(int licenseId, int? assignmentId, string activationKey);

        /// <summary>
        /// Is assigned to same object
        /// </summary>
        bool IsAssignedToSameObject(int licenseId);

        /// <summary>
        /// Removes products
        /// </summary>
        void RemoveProducts(int softwareLicenseId, IEnumerable<int> productIds);

        /// <summary>
        /// Checks if organization field is shown
        /// </summary>
        bool ShowOrganizationField();

        /// <summary>
        /// Suggests form field value
        /// </summary>
        IEnumerable<object> SuggestFormFieldValue(PropertyFieldType fieldType, string query);

        /// <summary>
        /// Suggests license
        /// </summary>
        IEnumerable<object> SuggestLicense(string sample);

        /// <summary>
        /// Suggests license for product
        /// </summary>
        IEnumerable<dynamic> SuggestLicenseForProduct(string sample, int productId, int computerId);

        /// <summary>
        /// Updates license product
        /// </summary>
        void UpdateLicenseProduct(SoftwareLicenseEditProductModel model);

        /// <summary>
        /// Checks if all the licenses are the specified kind
        /// </summary>
        bool AreAllLicesesOfSpecificKind(string licenseIds, bool perMachine);
        /// <summary>
        /// Relation members work on licence relation records; RemoveRelation takes the owning
        /// licence id along with the relation ids.
        /// </summary>
        int GetRelatedLicensesCount(int id);
        /// <summary>
        /// Lists the relation types that can be picked for a licence relation.
        /// </summary>
        IEnumerable<LicenseRelationTypesModel> GetSeparateRelationTypes();
        /// <summary>
        /// Returns one licence relation record by its id.
        /// </summary>
        LicHistRelation GetRelation(int id);
        /// <summary>
        /// NewRelation and EditRelation share EditLicRelationViewModel; which one is called decides
        /// whether a record is added or changed.
        /// </summary>
        void NewRelation(EditLicRelationViewModel model);
        /// <summary>
        /// Changes an existing licence relation from the same view model used to create one.
        /// </summary>
        void EditRelation(EditLicRelationViewModel model);
        /// <summary>
        /// Removes the given relations from the named software licence.
        /// </summary>
        void RemoveRelation(int softwareLicenseId, IEnumerable<int> relationIds);
    }
}
