/*
 * View models for the property definition admin pages: a read-only detail summary, an edit form
 * with its data type choices, popup forms for security rights, value checks and value lists, and a
 * suggestion item. The detail model starts its lists empty rather than null and turns its value
 * check type into localized text. The edit form keeps DataTypeId beside OldDataTypeId, so the
 * submitted data type can be compared with the previous one. Every popup form carries a Popup
 * flag, a Name and a KindId.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.API.Common.Model.Database.KindDataType;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels.Admin
{
    public class PropertyDefinitionDetailViewModel

    {
        public int KindId { get; set; }
        public string PropertyName { get; set; }
        public string DataType { get; set; }
        public KindDataTypeIdEnum KindDataType { get; set; }
        public bool SelectionOnly { get; set; }
        public string UsingListOfPropertyName { get; set; }
        /// <summary>
        /// These lists start empty instead of null, so a detail view can enumerate them even before
        /// they are filled.
        /// </summary>
        public List<ObjectKindListItem> UsedInObjectKinds { get; set; } = new List<ObjectKindListItem>();
        public List<ObjectKindSecurityListItem> KindSecurity { get; set; } = new List<ObjectKindSecurityListItem>();
        public List<ObjectKindListItem> ValueCheckRequiredObjects { get; set; } = new List<ObjectKindListItem>();
        /// <summary>
        /// ValueList definice
        /// </summary>
        public List<string> ValueList { get; set; } = new List<string>();
        public KindValueCheckType ValueCheckType { get; set; }

        /// <summary>
        /// Maps each of the three handled check types to its localized label; for example,
        /// SomeRequired gives Localization.MandatoryInObjectsOfSomeKinds. Any other value falls
        /// through the switch and returns an empty string.
        /// </summary>
        public string GetValueCheckString()
        {
            switch (ValueCheckType)
            {
                case KindValueCheckType.Optional:
                    return Localization.Optional;
                case KindValueCheckType.AllRequired:
                    return Localization.MandatoryInAllObjectsKinds;
                case KindValueCheckType.SomeRequired:
                    return Localization.MandatoryInObjectsOfSomeKinds;
            }
            return string.Empty;
        }
    }

    public class PropertyDefinitionEditViewModel
    {
        public bool Popup { get; set; }
        public int? Id { get; set; }
        public string Name { get; set; }
        public int? Order { get; set; }
        public bool Inherit { get; set; }
        public bool Global { get; set; }
        public bool Unique { get; set; }
        public bool DeleteWhenCopying { get; set; }
        public bool IsSystem { get; set; }
        /// <summary>
        /// DataTypeId and OldDataTypeId come as a pair, so a change of data type can be detected by
        /// comparing the two.
        /// </summary>
        public int DataTypeId { get; set; }
        public int OldDataTypeId { get; set; }
        public int? IconId { get; set; }
        public IEnumerable<SelectListItem> AllDataTypes { get; set; }
    }

    public class PropertyDefinitionSecurityViewModel
    {
        public bool Popup { get; set; }
        public string Name { get; set; }
        public int KindId { get; set; }
        public PropertyDefinitionSecurityGrid Grid { get; set; }

    }

    public class EditPropertyDefinitionSecurityViewModel
    {
        public int KindId { get; set; }
        /// <summary>
        /// CanRead and CanModify are plain bools here, while RoleId and ClassId are nullable, so
        /// either of those may be absent from a posted right.
        /// </summary>
        public bool CanRead { get; set; }
        public bool CanModify { get; set; }
        public int? RoleId { get; set; }
        public int KindRightId { get; set; }
        public int? ClassId { get; set; }
    }

    public class PropertyDefinitionValueCheckViewModel
    {
        public bool Popup { get; set; }
        public string Name { get; set; }
        public int KindId { get; set; }
        /// <summary>
        /// RequiredClassesSuggests starts empty, and RequiredClasses holds the selection as one
        /// string next to it.
        /// </summary>
        public List<SuggestDictModel> RequiredClassesSuggests { get; set; } = new List<SuggestDictModel>();
        public string RequiredClasses { get; set; }
        public KindValueCheckType ValueCheckType { get; set; }
    }

    public class PropertyDefinitionValueListViewModel
    {
        public bool Popup { get; set; }
        public string Name { get; set; }
        public int KindId { get; set; }
        /// <summary>
        /// AnotherPropertyId sits beside the UseListOfAnotherProperty flag. The form's own values
        /// arrive as JSON text in ValueListValuesJson, while ValueListValues starts as an empty
        /// list of tblKindValue rows.
        /// </summary>
        public int AnotherPropertyId { get; set; }
        public bool OnlySelection { get; set; }
        public bool UseListOfAnotherProperty { get; set; }
        public bool ValueList { get; set; }
        public string ValueListValuesJson { get; set; }
        public List<tblKindValue> ValueListValues { get; set; } = new List<tblKindValue>();
    }

    public class SuggestPropertyKindModel
    {
        public int? Id { get; set; }

        /// <summary>
        /// AllowHtml stops ASP.NET MVC request validation from rejecting markup in Name during
        /// model binding.
        /// </summary>
        [AllowHtml]
        public string Name { get; set; }
    }
}
