/*
 * Manages properties, the values of a kind on an object node, and keeps each kind's value-check
 * settings in step with them. Remove, Edit and Add each run inside one connection scope
 * transaction. That transaction covers the property rows, the unify and name-order recalculation,
 * the global property cache and the kind's value check, so all commit together. EditCommon holds
 * the shared rule: marking mandatory adds the object's class to the kind's SomeRequired class
 * list. Clearing mandatory removes that class and falls back to Optional when the list empties.
 * AllRequired kinds keep their setting.
 */
using System;
using System.Linq;
using Mimerex.API.AM;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Microsoft.Exchange.WebServices.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation
{
    public class PropertyService : IPropertyService
    {
        /// <summary>
        /// Public fields created with concrete implementations, so callers can replace any of them.
        /// </summary>
        public IPropertyRepository propertyRepository = new PropertyRepository();
        public IPropertyDefinitionService propertyDefinitionService = new PropertyDefinitionService();
        public IObjectService objectService = new ObjectService();
        public IKindRepository kindRepository = new KindRepository();

        public tblProperty GetById(int propertyId)
        {
            if (propertyId <= 0) { throw new ArgumentOutOfRangeException("Parameter propertyId must be greater than 0"); }
            return propertyRepository.GetById(propertyId);
        }

        public tblProperty GetByObjectId(int objectId, int kindId)
        {
            if (objectId <= 0 || kindId <= 0) { throw new ArgumentOutOfRangeException("Parameter objectId and kindId must be greater than 0"); }
            return propertyRepository.GetByObjectId(objectId, kindId);
        }

        public void Remove(int propertyId, bool forceRemove)
        {
            if (propertyId <= 0) { throw new ArgumentOutOfRangeException("Parameter propertyId must be greater than 0"); }

            // The row is read before the transaction starts. Its node and kind ids drive every
            // later step.
            tblProperty prop = propertyRepository.GetById(propertyId);

            if (!forceRemove)
            {
                // Unless forced, removal is refused with a PropertyException carrying an empty
                // message when any object has a value for this kind.
                if (propertyRepository.IsPropertyFilledOnAnyObject(prop.lintKindId))
                {
                    throw new PropertyException(string.Empty);
                }
            }

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                // Logging happens before the row is removed. Unify and name-order recalculation,
                // the global cache refresh and the value-check update follow, all inside this
                // transaction.
                scope.BeginTransaction();

                propertyRepository.LogRemove(prop.lintNodeId, prop.lintKindId, PersonPrincipal.CurrentPersonId);
                propertyRepository.Remove(propertyId);
                propertyRepository.RemoveUnify(prop.lintNodeId, prop.lintKindId);
                propertyRepository.RecalcNameOrder_Type(prop.lintNodeId);
                propertyRepository.UpdatePropCache_Global();

                //update value check for kind
                PropertyDefinitionValueCheckModel kindValueCheck = new PropertyDefinitionValueCheckModel(prop.lintKindId);

                // The object that held the property; its class id decides which required class is
                // dropped.
                var templateObject = objectService.GetById(prop.lintNodeId);
                // Only a SomeRequired check with a non-null class list is changed here. If the
                // last class is removed, the type stays SomeRequired, unlike in EditCommon.
                if (kindValueCheck.RequiredClasses != null && kindValueCheck.ValueCheckType == KindValueCheckType.SomeRequired)
                {
                    if (kindValueCheck.RequiredClassesIds.Contains(templateObject.lintClassId.Value))
                    {
                        //Class was direct child -> remove it
                        var requiredClassesIds = kindValueCheck.RequiredClassesIds.ToList();
                        requiredClassesIds.Remove(templateObject.lintClassId.Value);
                        kindValueCheck.RequiredClassesIds = requiredClassesIds;
                    }
                }

                // Runs even when the value check was not changed.
                propertyDefinitionService.UpdateValueCheck(kindValueCheck);
                scope.CommitTransaction();
            }
        }

        public void Edit(int propertyId, string value, int? order, bool inheritable, bool mandatory)
        {
            if (propertyId <= 0) { throw new ArgumentOutOfRangeException("Parameter propertyId must be greater than 0"); }

            tblProperty prop = propertyRepository.GetById(propertyId);
            // The kind is read to get its name, which keys the value update below.
            tblKind kind = kindRepository.GetById(prop.lintKindId);
            prop.bolInheritable = inheritable;
            // Only inheritable and order are set on the row directly; the value goes through
            // ObjectProperty.Update.
            prop.intNameOrder = order;

            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                propertyRepository.Update(prop);
                ObjectProperty.Update(PersonPrincipal.CurrentPersonId, prop.lintNodeId, new System.Collections.Generic.Dictionary<string, string>()
                {
                    { kind.txtName, value }
                }, false);

                // Unify, name-order and global cache steps run after both updates so they see the
                // new value.
                propertyRepository.EditUnify(prop.lintNodeId);
                propertyRepository.RecalcNameOrder_Type(prop.lintNodeId);
                propertyRepository.UpdatePropCache_Global();

                EditCommon(prop.lintNodeId, prop.lintKindId, mandatory);
                scope.CommitTransaction();
            }
        }

        public void Add(int objectId, int kindId, string value, int? order, bool inheritable, bool mandatory)
        {
            // Ids are not range-checked here. The add and the value-check update share one
            // transaction.
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                scope.BeginTransaction();
                ObjectProperty.Add(objectId, kindId, value, order, inheritable);
                EditCommon(objectId, kindId, mandatory);
                scope.CommitTransaction();
            }
        }

        /// <summary>
        /// Loads the kind's value check, applies the mandatory flag for the object's class and
        /// saves the check, even when nothing changed.
        /// </summary>
        private void EditCommon(int objectId, int kindId, bool mandatory)
        {
            //Property value settings
            var valueCheck = new PropertyDefinitionValueCheckModel(kindId);

            // AllRequired already covers every class, so the mandatory flag does not change it.
            if (valueCheck.ValueCheckType != KindValueCheckType.AllRequired)
            {
                var templateObject = objectService.GetById(objectId);
                if (mandatory)
                {
                    valueCheck.ValueCheckType = KindValueCheckType.SomeRequired;
                    if (valueCheck.RequiredClassesIds == null)
                    {
                        // For class 7: a null list becomes [7], [3] becomes [3, 7] and a list
                        // already holding 7 is left as it is.
                        valueCheck.RequiredClassesIds = new System.Collections.Generic.List<int> { templateObject.lintClassId.Value };
                    }
                    else if (!valueCheck.RequiredClassesIds.Contains(templateObject.lintClassId.Value))
                    {
                        valueCheck.RequiredClassesIds = valueCheck.RequiredClassesIds.ToList().Concat(new System.Collections.Generic.List<int> { templateObject.lintClassId.Value });
                    }
                }
                else
                {
                    // Only SomeRequired lists are changed. For class 7, [3, 7] becomes [3], and
                    // [7] becomes empty, which turns the check Optional.
                    if (valueCheck.ValueCheckType == KindValueCheckType.SomeRequired)
                    {
                        if (valueCheck.RequiredClassesIds.Contains(templateObject.lintClassId.Value))
                        {
                            // remove only this template
                            valueCheck.RequiredClassesIds = valueCheck.RequiredClassesIds.Where(x => x != templateObject.lintClassId.Value);

                            // An empty list means no class requires the value, so the kind reverts
                            // to Optional.
                            if (!valueCheck.RequiredClassesIds.Any())
                            {
                                // set optional
                                valueCheck.ValueCheckType = KindValueCheckType.Optional;
                            }
                        }
                    }
                }
            }

            propertyDefinitionService.UpdateValueCheck(valueCheck);
        }

        public bool IsMandatoryOnObject(int kindId, int objectId)
        {
            // Both ids must be positive before the repository is asked.
            if (kindId <= 0) { throw new ArgumentOutOfRangeException("Parameter kindId must be greater than 0"); }
            if (objectId <= 0) { throw new ArgumentOutOfRangeException("Parameter objectId must be greater than 0"); }
            return kindRepository.IsMandatoryOnObject(kindId, objectId);
        }
    }
}
