/*
 * Manages property definitions (kinds) for asset objects: lookups, create or update, rights, value
 * checks, value lists and deletion. CreateOrUpdate copies the model onto a stored or new kind. It
 * converts existing values when the data type changes, shifts orders on a clash, and then creates
 * or updates the kind. UpdateValueCheck and UpdateValueList change how a kind's values are checked
 * or chosen and then save the kind. Delete refuses system or referenced kinds and otherwise clears
 * logs, values and rights before removing the kind, all within one transaction. Every repository
 * is a public field created with the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mimerex.API.Common.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class PropertyDefinitionService : IPropertyDefinitionService
    {
        public IKindRepository kindRepository = new KindRepository();
        public IKindRightRepository kindRightRepository = new KindRightRepository();
        public IKindValueRepository kindValueRepository = new KindValueRepository();
        public ILogRepository logRepository = new LogRepository();
        public IPropertyRepository propertyRepository = new PropertyRepository();
        public IRequiredClassKindRepository requiredClassKindRepository = new RequiredClassKindRepository();

        /// <summary>
        /// Ids of 0 or below throw, and Delete and CreateOrUpdate rely on this through their calls
        /// to GetById.
        /// </summary>
        public tblKind GetById(int kindId)
        {
            if (kindId <= 0)
                throw new ArgumentOutOfRangeException("Parameter kindId must be greater than 0");

            return kindRepository.GetById(kindId);
        }

        /// <summary>
        /// Unlike GetById, the lookups below pass kindId on without checking its range.
        /// </summary>
        public IEnumerable<ObjectKindListItem> GetKindUsage(int kindId)
        {
            return kindRepository.GetKindUsage(kindId);
        }

        public IEnumerable<ObjectKindSecurityListItem> GetKindSecurity(int kindId)
        {
            return kindRepository.GetKindSecurity(kindId);
        }

        public IEnumerable<ObjectKindListItem> GetKindValueCheckRequiredObjects(int kindId)
        {
            return requiredClassKindRepository.GetKindValueCheckRequiredObjects(kindId);
        }

        public KindValueCheckType GetKindValueCheckSettings(int kindId)
        {
            return requiredClassKindRepository.GetKindValueCheckSettings(kindId);
        }

        public IEnumerable<tblKindValue> GetValueListValues(int kindId)
        {
            return kindValueRepository.GetValueListValues(kindId);
        }

        public IEnumerable<KindDataType> GetKindDataTypes()
        {
            return kindRepository.GetKindDataTypes();
        }

        public int CreateOrUpdate(PropertyDefinitionEditModel model)
        {
            if (model == null)
                throw new ArgumentNullException("Parameter model must not be null.");

            // Id null or 0 means a new kind; any other id loads the stored kind, so fields not set below
            // keep their saved values.
            var kind = model.Id.GetValueOrDefault() != 0 ? GetById((int)model.Id) : new tblKind();
            kind.txtName = model.Name;
            kind.intOrder = model.Order;
            kind.bolGlobalScope = model.Global;
            kind.bolUnique = model.Unique;
            kind.lintIconId = ReturnNullIfZero(model.IconId);
            kind.CleanValueByCopying = model.DeleteWhenCopying;
            // Inherit is stored inverted: the flag is set when model.Inherit is false. E.g. null
            // flags with Inherit false gives the Inherit bit alone; with Inherit true the result
            // is 0, which the next line turns into null.
            kind.intFlags = AddOrRemoveFlag(kind.intFlags, !model.Inherit, tblKind.KindFlags.Inherit);
            kind.intFlags = ReturnNullIfZero(kind.intFlags);


            // Conversion runs only for an existing kind whose data type changes. A change to type
            // 3 calls the float conversion, a change to type 2 calls the date conversion, and any
            // other change converts nothing.
            if (kind.KindDataTypeId != model.DataTypeId && kind.intKindId != 0)
            {
                // The backup name is read before any conversion, and both conversions receive it.
                string backupName = kindRepository.GetBackUpName(kind.intKindId);

                if (model.DataTypeId == 3)              //je to desetine cislo
                {
                    propertyRepository.spConvertPropertiesToFloat(kind.intKindId, backupName);
                }

                if (model.DataTypeId == 2)              //je to datum
                {
                    propertyRepository.spConvertPropertiesToDate(kind.intKindId, backupName);
                }
            }
            kind.KindDataTypeId = model.DataTypeId;

            // On an order clash with another kind, UpdateOrderFromOrderUp is called with this
            // order before the kind is written.
            if (kindRepository.KindWithThisOrderAlreadyExist(kind.intKindId, kind.intOrder))
            {
                kindRepository.UpdateOrderFromOrderUp(kind.intOrder);
            }

            if (kind.intKindId == 0)
            {
                // InsertDefaultValuesForNewKind and the return value both read kind.intKindId
                // after Create, so they rely on the id that Create leaves on the entity.
                kindRepository.Create(kind);
                kindRightRepository.InsertDefaultValuesForNewKind(kind.intKindId);
            }
            else
            {
                kindRepository.Update(kind);
            }

            return kind.intKindId;
        }

        /// <summary>
        /// 0 gives null, 5 stays 5, and null stays null.
        /// </summary>
        private int? ReturnNullIfZero(int? value)
        {
            return (value == 0) ? (int?)null : value;
        }

        /// <summary>
        /// Null flags count as 0. E.g. flags 6 with flag 2 removed gives 4, and flags null with
        /// flag 2 added gives 2.
        /// </summary>
        private int AddOrRemoveFlag(int? flagsToChange, bool add, tblKind.KindFlags flag)
        {
            var flags = (tblKind.KindFlags)(flagsToChange ?? 0);

            if (add)
            {
                flags |= flag;
            }
            else
            {
                flags &= ~flag;
            }

            return (int)flags;
        }

        public KindRight GetKindRight(int kindRightId)
        {
            return kindRightRepository.GetById(kindRightId);
        }

        public string GetBackUpName(int kindId)
        {
            return kindRepository.GetBackUpName(kindId);
        }

        /// <summary>
        /// An id of 0 creates a new right, and any other id updates the stored right.
        /// </summary>
        public void CreateOrUpdateKindRight(KindRight model)
        {
            if (model.id == 0)
            {
                kindRightRepository.Create(model);
            }
            else
            {
                kindRightRepository.Update(model);
            }
        }

        public void DeleteKindRights(IEnumerable<int> ids)
        {
            kindRightRepository.DeleteBulk(ids);
        }

        public void UpdateValueCheck(PropertyDefinitionValueCheckModel model)
        {
            // Mandatory classes are kept only for SomeRequired. Any other check type deletes them,
            // and UpdateMandatoryClasses replaces them with RequiredClassesIds.
            if (model.ValueCheckType != KindValueCheckType.SomeRequired)
            {
                requiredClassKindRepository.DeleteMandatoryClasses(model.KindId);
            }
            else
            {
                requiredClassKindRepository.UpdateMandatoryClasses(model.RequiredClassesIds, model.KindId);
            }

            // The kind's required flag is true only for AllRequired. Afterwards the required-value
            // check is recalculated with null and true on every save, not only when the type
            // changed.
            kindRepository.UpdateRequiredValueType(model.KindId, model.ValueCheckType == KindValueCheckType.AllRequired);
            // po uložení tak ať kontrolu přepočtete podle předpisu
            requiredClassKindRepository.RecalcRequiredPropertyValueCheck(null, true);
        }

        public IEnumerable<object> SuggestPropertyKinds(string sample)
        {
            return kindRepository.SuggestPropertyKinds(sample);
        }

        public void UpdateValueList(PropertyDefinitionValueListModel model)
        {
            var kind = kindRepository.GetById(model.KindId);

            // The Value flag is set when either list option is chosen. The other kind's id is kept
            // only when that option is chosen and the id is not 0.
            kind.intFlags = AddOrRemoveFlag(kind.intFlags, model.UseListOfAnotherProperty || model.ValueList, tblKind.KindFlags.Value);
            kind.lintValueKindId = (model.AnotherPropertyId != 0 && model.UseListOfAnotherProperty) ? model.AnotherPropertyId : (int?)null;

            // Select-only needs one of the list options, e.g. OnlySelection with neither option
            // saves false.
            kind.bSelectOnly = model.OnlySelection && (model.UseListOfAnotherProperty || model.ValueList);
            // The kind's own values are always cleared and are reinserted only when ValueList is
            // set. Using another property's list alone therefore leaves this kind with no values
            // of its own. The kind is saved last.
            kindValueRepository.DeleteValues(model.KindId);
            if (model.ValueList)
            {
                foreach (var value in model.ValueListValues)
                {
                    kindValueRepository.InsertValue(value);
                }
            }
            kindRepository.Update(kind);
        }

        /// <summary>
        ///     zjistí, zda-li již v dané třídě existuje vlastnost z daným jménkem
        /// </summary>
        public bool NameOfPropertyAlreadyExists(int kindId, string name)
        {
            // The name is lowercased before the check, and a null name passes as null.
            return kindRepository.NameAlreadyExist(kindId, name?.ToLower());
        }

        /// <summary>
        /// Each of the three refusal checks returns false before the transaction begins, so a
        /// refused kind is left unchanged.
        /// </summary>
        public bool Delete(int kindId)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (GetById(kindId).IsSystem)
                    return false;

                if (GetKindUsage(kindId).Any())
                    return false;

                if (kindRepository.IsUsedAsValueListInAnotherKind(kindId))
                    return false;

                // Log entries, values and rights are cleared before the kind row itself is
                // deleted. Commit is reached only after all five steps return, and only then does
                // the method return true.
                scope.BeginTransaction();

                //3. smazat vazby na hodnotu vlastnosti z logu AM
                logRepository.SetRemovedDateForKind(kindId);

                //4. smazat vazby na vlatnost z logu AM
                logRepository.RemoveReferenceForKind(kindId);

                //1. smazat seznam povolenych hodnot
                kindValueRepository.DeleteValues(kindId);

                //5. smazat prava
                kindRightRepository.DeleteAllRightsForKind(kindId);

                //7. smazat vlastnost
                kindRepository.Delete(kindId);

                scope.CommitTransaction();

                return true;
            }
        }
    }
}
