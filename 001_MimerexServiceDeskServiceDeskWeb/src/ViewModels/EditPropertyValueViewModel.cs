/*
 * View model for editing one property value of a node. The Values getter builds a Property from
 * NodeId, PropertyId, KindId, ValueKindId and GlobalScope and turns the result of
 * ObjectProperty.GetPosibleValues into dropdown items, marking the one equal to Value. LoadValues
 * converts the Value string into DateTimeValue or DoubleValue according to KindDataTypeId, so it
 * should run only after Value and KindDataTypeId are set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.Mvc;
using Mimerex.API.AM;
using Mimerex.API.AM.Model;
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class EditPropertyValueViewModel
    {
        public int NodeId { get; set; }
        public int PropertyId { get; set; }

        /// <summary>
        /// Returns 0 when KindCode is null, otherwise the KindCode value itself.
        /// </summary>
        public int KindCodeInt
        {
            get
            {
                if (KindCode == null)
                    return 0;
                else
                    return (int)KindCode;
            }
        }
        public string Name { get; set; }       
        public string Value { get; set; }

        public CustomDateTimeModel DateTimeValue { get; set; }
        public double? DoubleValue { get; set; }
        public int? NodeIdValue { get; set; }
        public int? ParentNodeId { get; set; }
        public bool Detected { get; set; }
        public bool FromAd { get; set; }
        public bool CanModify { get; set; }
        public string AutoActionErrorMessage { get; set; }
        public bool Inherit { get; set; }
        public bool Mandatory { get; set; }
        public bool MandatoryForAll { get; set; }
        public int? NameOrder { get; set; }
        public bool IsTemplate { get; set; }
        public string ObjectIds { get; set; }

        /// <summary>
        /// Possible values for property
        /// </summary>
        public IEnumerable<SelectListItem> Values
        {
            // Each read queries the possible values again, because no list is cached.
            get
            {
                var items = new List<SelectListItem>();
                var mdProp = new Property();
                mdProp.PropertyId = PropertyId;
                mdProp.ObjectId = this.NodeId;
                mdProp.KindId = this.KindId;
                mdProp.ValueKindId = this.ValueKindId;
                mdProp.HasGlobalScope = GlobalScope;

                foreach (var posibleValue in ObjectProperty.GetPosibleValues(mdProp))
                {
                   
                    // Text and Value both come from txtValue, and Selected uses exact,
                    // case-sensitive string equality with Value.
                    items.Add(new SelectListItem() { Text = posibleValue.txtValue, Value = posibleValue.txtValue, Selected = Value == posibleValue.txtValue });
                }
                return items;
            }
        }
        public bool GlobalScope { get; set; }
        public int KindId { get; set; }
        public int KindDataTypeId { get; set; }
        public bool SelectOnly { get; set; }
        public int? ValueKindId { get; set; }
        public int? KindCode { get; set; }



        public EditPropertyValueViewModel()
        {
        }

        /// <summary>
        /// Does nothing when Value is null or empty, so the typed values keep whatever they held
        /// before.
        /// </summary>
        public void LoadValues()
        {
            if (!string.IsNullOrEmpty(Value))
            {
                switch ((KindDataType.DataTypeId)KindDataTypeId)
                {
                    case KindDataType.DataTypeId.Date:
                        DateTime value;
                        // Accepts day.month.year with or without a space after each dot. If
                        // neither format matches, DateTimeValue is left unchanged and no error is
                        // raised.
                        if (DateTime.TryParseExact(Value, new [] { "dd.MM.yyyy", "dd. MM. yyyy" }, CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out value))
                        {
                            DateTimeValue = new CustomDateTimeModel(value, false, true);
                        }

                        break;
                    case KindDataType.DataTypeId.Number:
                        // Uses the invariant culture, so "3.5" parses as 3.5, while non-numeric
                        // text throws a FormatException.
                        DoubleValue = double.Parse(Value, CultureInfo.InvariantCulture.NumberFormat);
                        break;
                    // Text and User values stay only in Value, and data types not listed here are
                    // ignored.
                    case KindDataType.DataTypeId.Text:
                    case KindDataType.DataTypeId.User:
                        break;
                }
            }
        }
    }
}
