/*
 * Coordinates software-license work for the current user: saving licenses and custom columns,
 * linked products, assignments, relations between licenses, deletion and form suggestions. Several
 * writes first check License.CanUserManage and quietly do nothing when it fails. Delete is the
 * exception: it reports refused ids through its result. Multi-step writes run inside a
 * ConnectionScope transaction, call SetContextInfo before any change, and commit at the end.
 * Organization rights are cached per person for five minutes and decide whether the organization
 * field is shown.
 */
using Mimerex.API.AM;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.SoftwareLicenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.Common.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Licenses;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class SoftwareLicenseService : ISoftwareLicenseService
    {
        public ISoftwareLicenseRepository licenseRepository = new SoftwareLicenseRepository();
        public IProductService productService = new ProductService();
        public IUtilsService utilsService = new UtilsService();

        /// <summary>
        /// Every product id parsed from model.Products is added or updated with the same notes. If
        /// the user cannot manage the license, nothing happens and no error is raised.
        /// </summary>
        public void AddProducts(SoftwareLicenseAddProductsModel model)
        {
            if (License.CanUserManage(model.SoftwareLicenseId))
            {
                foreach (int productId in model.Products.ToIntList())
                    License.AddOrUpdateProduct(model.SoftwareLicenseId, productId, model.Notes);
            }
        }

        /// <summary>
        /// On update, the stored license is read first, because its kind, activation key and cost
        /// center are needed after the save to adjust assignments. License.CreateOrUpdate saves the
        /// license before the transaction opens. Only the custom-column values and assignment
        /// updates run inside that transaction.
        /// </summary>
        public void CreateOrUpdate(SoftwareLicenseEditModel model)
        {
            tblLicHist originalLicense = new tblLicHist();
            bool isUpdate = model.Id.HasValue;

            if (isUpdate)
            {
                originalLicense = License.GetById(model.Id.Value);
            }

            var dbModel = model.ToDbModel();
            dbModel.OrganizationNodeId = model.OrganizationNode;
            model.Id = License.CreateOrUpdate(dbModel);

            // A custom-column set with Id 0 takes the license id just returned, so a new license's
            // values are saved against that id.
            if (model.CustomCols.Id == 0)
                model.CustomCols.Id = model.Id.Value;

            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                utilsService.SetContextInfo();
                model.CustomCols.UpdateValues();

                if (isUpdate)
                {                    
                    // Changing a per-company license to any other kind sets its assignment count
                    // to one; other kind changes leave assignments as they are.
                    if (originalLicense.LicKindId == (int)tblLicHist.LicenseKind.PerCompany &&
                        dbModel.LicKindId != originalLicense.LicKindId)
                    {
                        licenseRepository.SetLicenseAssignmentCountToOne(model.Id.Value);
                    }

                    // These flags are nullable, so only an explicit true triggers the update;
                    // false or null skips it. The original activation key and cost center are
                    // passed to the repository along with the new values.
                    if (model.ChangeActivationKeyInAssignments == true || model.ChangeCostCenterInAssignments == true)
                    {
                        if (model.ChangeActivationKeyInAssignments == true)
                            licenseRepository.UpdateLicenseItemsActivationKey(model.Id.Value, originalLicense.txtActivationKey, model.ActivationKey);

                        if (model.ChangeCostCenterInAssignments == true)
                            licenseRepository.UpdateLicenseItemsCostCenter(model.Id.Value, originalLicense.txtDepartment, model.CostCenter);
                    }
                }

                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// Each manageable id is deleted in its own transaction, together with its related entries,
        /// so a refused id neither stops nor undoes the others. Returns null when every id was
        /// deleted or the list is empty, and a result with NotDeleted set when at least one id was
        /// refused.
        /// </summary>
        public SoftwareLicenseDeleteResult Delete(IEnumerable<int> ids)
        {
            SoftwareLicenseDeleteResult model = new SoftwareLicenseDeleteResult();
            bool error = false;
            foreach(int id in ids)
            {
                if (License.CanUserManage(id))
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        scope.BeginTransaction();
                        utilsService.SetContextInfo();

                        licenseRepository.Delete(id, PersonPrincipal.CurrentPersonId);

                        List<int> relatedLicenseIds = licenseRepository.GetRelatedLicenses(id);
                        RemoveRelation(id, relatedLicenseIds);

                        scope.CommitTransaction();
                    }
                }
                else
                {
                    model.NotDeleted = true;
                    error = true;
                }
            }
            return error ? model : null;
        }

        /// <summary>
        /// All listed assignments are edited in one transaction. Only fields whose Enabled flag is
        /// set are overwritten. With only CostCenterEnabled true, each assignment keeps its note
        /// and inventory number.
        /// </summary>
        public void EditAssignmentMulti(AssignLicenseMultiEditModel model)
        {
            model.AssignmentsIds = model.AssignmentsIdsString.ToIntList();
            using (var scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                utilsService.SetContextInfo();

                foreach (int assignmentId in model.AssignmentsIds)
                {
                    tblLicHistItem licenseAssignment = License.GetItemById(assignmentId);

                    if(model.NoteEnabled)
                        licenseAssignment.txtMemo = model.Note;

                    if (model.CostCenterEnabled)
                        licenseAssignment.txtDepartment = model.CostCenter;

                    if (model.InventoryNumberEnabled)
                        licenseAssignment.txtInventoryNum = model.InventoryNumber;

                    License.EditAssignment(licenseAssignment);
                }

                scope.CommitTransaction();
            }
        }

        public int GetAssignedLicesesCount(int id)
        {
            return licenseRepository.GetAssignedLicesesCount(id);
        }

        public tblLicHistItem GetAssignmentById(int assignmentId)
        {
            return licenseRepository.GetAssignmentById(assignmentId);
        }

        public int GetAssignmentRowsCount(int id)
        {
            return licenseRepository.GetAssignmentRowsCount(id);
        }

        public IEnumerable<tblLicHistItem> GetAssignments(IEnumerable<int> assignmentsIds)
        {
            return licenseRepository.GetAssignments(assignmentsIds);
        }

        /// <summary>
        /// For a valid license, the result is total minus assigned, never below zero; an invalid
        /// license has none available. With CountTotal 10, 4 assigned gives 6 and 12 assigned gives
        /// 0.
        /// </summary>
        public int GetAvailableCount(SoftwareLicenseModel model)
        {
            int assignedLicences = GetAssignedLicesesCount(model.Id);
            int availableLicences = model.Valid ? (model.CountTotal - assignedLicences) : 0;
            return availableLicences >= 0 ? availableLicences : 0;
        }

        public int GetDocumentsCount(int id)
        {
            return licenseRepository.GetDocumentsCount(id, PersonPrincipal.CurrentPersonId);
        }

        /// <summary>
        /// Cached for five minutes per modify flag and person, so a rights change may not show
        /// until the entry expires.
        /// </summary>
        public IEnumerable<int> GetOrganizationsUserHasRightsTo(bool modify)
        {
            return CacheUtil.GetOrCreateCachedItem(
                string.Format("Organization_user_has_read_rights_to_{0}_{1}", modify, PersonPrincipal.CurrentPersonId),
                () => OrganizationUserHasRightsTo(modify),
                minutes: 5);
        }

        public LicDowngrade GetLinkedProduct(int licenseId, int productId)
        {
            return licenseRepository.GetLinkedProduct(licenseId, productId);
        }

        public int GetProductsCount(int id)
        {
            return licenseRepository.GetProductsCount(id);
        }

        public bool IsActivationKeyAlreadyUsed(int licenseId, int? assignmentId, string activationKey)
        {
            return licenseRepository.IsActivationKeyAlreadyUsed(licenseId, assignmentId, activationKey);
        }

        public bool IsAssignedToSameObject(int licenseId)
        {
            return licenseRepository.IsAssignedToSameObject(licenseId);
        }

        public void RemoveProducts(int softwareLicenseId, IEnumerable<int> productIds)
        {
            // Does nothing when the user cannot manage the license or no product ids are given;
            // otherwise all removals share one transaction.
            if (License.CanUserManage(softwareLicenseId) && productIds.Any())
            {
                using (var scope = ConnectionScope.Get())
                {
                    scope.BeginTransaction();
                    utilsService.SetContextInfo();

                    foreach (int productId in productIds)
                        licenseRepository.RemoveProduct(softwareLicenseId, productId);
                    scope.CommitTransaction();
                }
            }
        }

        /// <summary>
        /// AM admins get the repository's answer. Other users see the field only when they have
        /// modify rights to more than one organization, and a null list counts as none.
        /// </summary>
        public bool ShowOrganizationField()
        {
            if (PersonPrincipal.CurrentPerson.IsAMAdmin()) return licenseRepository.ShowOrganizationField();
            var organizations = GetOrganizationsUserHasRightsTo(true);
            return organizations == null ? false : organizations.Count() > 1;
        }

        /// <summary>
        /// Field types other than activation key, cost centre and inventory number return null, not
        /// an empty list.
        /// </summary>
        public IEnumerable<object> SuggestFormFieldValue(PropertyFieldType fieldType, string query)
        {
            switch (fieldType)
            {
                case PropertyFieldType.ActivationKey:
                    return licenseRepository.SuggestActivationKey(query);
                case PropertyFieldType.CostCentre:
                    return licenseRepository.SuggestCostCentre(query);
                case PropertyFieldType.InventoryNum:
                    return licenseRepository.SuggestInventoryNum(query);
                default:
                    return null;
            }
        }
        public IEnumerable<object> SuggestLicense(string sample)
        {
            return licenseRepository.SuggestLicense(sample);
        }

        /// <summary>
        /// The activation key detected on the computer is looked up only when both the product id
        /// and the computer id are positive; otherwise null is passed on.
        /// </summary>
        public IEnumerable<dynamic> SuggestLicenseForProduct(string sample, int productId, int computerId)
        {
            string detected = null;
            if (productId > 0 && computerId > 0)
                detected = productService.GetDetectedActivationKey(productId, computerId);
            return licenseRepository.SuggestLicenseForProduct(sample, productId, computerId, detected);
        }

        /// <summary>
        /// If the product is the license's primary product, only its notes are updated. Otherwise
        /// the product must already be linked, or nothing happens. Promoting it to primary swaps
        /// roles: the linked entry is rewritten to hold the old primary product and its notes, then
        /// the new product becomes primary with the model's notes. Without promotion, only the
        /// linked entry's notes change, and its product id is passed through unchanged.
        /// </summary>
        public void UpdateLicenseProduct(SoftwareLicenseEditProductModel model)
        {
            tblLicHist license = License.GetById(model.SoftwareLicenseId);
            if (license.lintProductId == model.ProductId)
            {
                License.AddOrUpdateProduct(model.SoftwareLicenseId, model.ProductId, model.Notes);
                return;
            }

            LicDowngrade product = licenseRepository.GetLinkedProduct(model.SoftwareLicenseId, model.ProductId);
            if (product != null)
            {
                if(model.IsPrimaryProduct)
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        scope.BeginTransaction();
                        utilsService.SetContextInfo();

                        licenseRepository.UpdateLinkedProduct(model.SoftwareLicenseId, model.ProductId, license.lintProductId, license.ProductNotes);
                        licenseRepository.SetPrimaryProduct(model.SoftwareLicenseId, license.lintProductId, model.ProductId, model.Notes);

                        scope.CommitTransaction();
                    }
                }
                else
                {
                    using (var scope = ConnectionScope.Get())
                    {
                        scope.BeginTransaction();
                        utilsService.SetContextInfo();

                        licenseRepository.UpdateLinkedProduct(model.SoftwareLicenseId, product.ProductId, product.ProductId, model.Notes);

                        scope.CommitTransaction();
                    }
                }
            }
        }

        /// <summary>
        /// AM admins get every organization whatever the modify flag; other users get the
        /// organizations the repository grants them for that flag.
        /// </summary>
        private IEnumerable<int> OrganizationUserHasRightsTo(bool modify)
        {
            if (PersonPrincipal.CurrentPerson.IsAMAdmin()) return licenseRepository.GetAllOrganizations();
            return licenseRepository.GetOrganizationsUserHasRightsTo(PersonPrincipal.CurrentPersonId, modify);
        }

        public bool AreAllLicesesOfSpecificKind(string licenseIds, bool perMachine)
        {
            return licenseRepository.AreAllLicesesOfSpecificKind(licenseIds, perMachine);
        }

        public int GetRelatedLicensesCount(int id)
        {
            return licenseRepository.GetRelatedLicenses(id).Count();
        }

        public IEnumerable<LicenseRelationTypesModel> GetSeparateRelationTypes()
        {
            return licenseRepository.GetSeparateRelationTypes();
        }

        public void NewRelation(EditLicRelationViewModel model)
        {
            if (License.CanUserManage(model.LicenseId))
                License.AddOrUpdateRelation(model.LicenseId, model.TargetLicenseId, model.RelationTypeId);
        }

        /// <summary>
        /// Unlike NewRelation, this passes the existing relation id, so RelationId must have a
        /// value or reading .Value throws InvalidOperationException.
        /// </summary>
        public void EditRelation(EditLicRelationViewModel model)
        {
            if(License.CanUserManage(model.LicenseId))
                License.AddOrUpdateRelation(model.LicenseId, model.TargetLicenseId, model.RelationTypeId, model.RelationId.Value);
        }

        /// <summary>
        /// Ids of zero or less are rejected before the repository is called.
        /// </summary>
        public LicHistRelation GetRelation(int id)
        {
            if (id <= 0)
                throw new ArgumentOutOfRangeException("Parameter id must be greater than 0");
            return licenseRepository.GetRelation(id);
        }

        /// <summary>
        /// Quietly skips when the user cannot manage the license or the list is empty. Each id is
        /// removed through License one at a time, and no transaction is opened here; Delete calls
        /// this inside its own transaction.
        /// </summary>
        public void RemoveRelation(int softwareLicenseId, IEnumerable<int> relationIds)
        {
            if (License.CanUserManage(softwareLicenseId) && relationIds.Any())
            {
                foreach (int relationId in relationIds)
                {
                    License.RemoveRelation(softwareLicenseId, relationId);
                }
            }
        }
    }
}
