/*
 * Declares license data access used while editing licenses. It gives counts of assignments, rows,
 * documents and products, lookups of assignments, linked products and relations, and checks on
 * activation keys and assigned objects. It also updates activation keys and cost centres across a
 * license's items, scopes organizations by a person's rights, and returns text-sample suggestions.
 */
using System.Collections.Generic;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM
{
    public interface ISoftwareLicenseRepository
    {
        /// <summary>
        /// Takes the acting person's id along with the license id.
        /// </summary>
        void Delete(int softwareLicenseId, int personId);

        void EditProduct(int softwareLicenseId, int productId, string notes);

        int GetAssignedLicesesCount(int id);

        tblLicHistItem GetAssignmentById(int assignmentId);

        int GetAssignmentRowsCount(int id);

        int GetDocumentsCount(int id, int personId);

        IEnumerable<int> GetOrganizationsUserHasRightsTo(int personId, bool modify);

        IEnumerable<int> GetAllOrganizations();

        LicDowngrade GetLinkedProduct(int licenseId, int productId);

        bool ShowOrganizationField();

        int GetProductsCount(int id);

        bool IsAssignedToSameObject(int licenseId);

        bool IsNodeAlreadyAssigned(int licenseId, int assignmentId, int objectId);

        void RemoveProduct(int softwareLicenseId, int productId);

        IEnumerable<object> SuggestActivationKey(string sample);

        IEnumerable<object> SuggestCostCentre(string sample);

        IEnumerable<object> SuggestInventoryNum(string sample);

        IEnumerable<object> SuggestLicense(string sample);

        IEnumerable<dynamic> SuggestLicenseForProduct(string sample, int productId, int computerId, string activationKey);

        void UpdateLinkedProduct(int licenseId, int oldProductId, int productId, string notes);

        void SetPrimaryProduct(int licenseId, int oldProductId, int productId, string notes);

        /// <summary>
        /// Both the old and the new value are passed, so the update can pick items by their current
        /// key; UpdateLicenseItemsCostCenter follows the same pattern.
        /// </summary>
        void UpdateLicenseItemsActivationKey(int licenseId, string oldActivationKey, string activationKey);

        void UpdateLicenseItemsCostCenter(int licenseId, string oldCostCenter, string costCenter);

        void SetLicenseAssignmentCountToOne(int licenseId);

        /// <summary>
        /// assignmentId is nullable, so the check can run before any assignment id exists.
        /// </summary>
        bool IsActivationKeyAlreadyUsed(int licenseId, int? assignmentId, string activationKey);

        IEnumerable<tblLicHistItem> GetAssignments(IEnumerable<int> assignmentsIds);

        /// <summary>
        /// License ids arrive here as one string, unlike the IEnumerable&lt;int&gt; that
        /// GetAssignments takes.
        /// </summary>
        bool AreAllLicesesOfSpecificKind(string licenseIds, bool perMachine);

        List<int> GetRelatedLicenses(int id);

        IEnumerable<LicenseRelationTypesModel> GetSeparateRelationTypes();

        LicHistRelation GetRelation(int id);
    }
}
