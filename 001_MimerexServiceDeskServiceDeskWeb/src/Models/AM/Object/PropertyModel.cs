/*
 * Reads and saves single property values for the property editor. ToEditPropertyValue rebuilds an
 * edit model from the posted row JSON and the stored property. EditPropertyValue writes a value
 * either straight to property records (templates) or through the object property API (ordinary
 * objects). Failures the user can correct become localized messages, which are returned as a list
 * and, when a ModelStateDictionary is given, also added as model errors. Other exceptions
 * propagate.
 */
using Mimerex.API.AM.Exceptions;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using AutoMapper;
using DeviceDetectorNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
	public class PropertyModel
	{
		private IMapper mapper = AutoMapperConfig.Configuration.CreateMapper();

		private IPropertyService propertyService = new PropertyService();

		public EditPropertyValueViewModel ToEditPropertyValue(string rowData)
		{
			// TypeNameHandling.None stops Json.NET from using type names in the posted JSON to
			// choose which types to create.
			EditPropertyValueViewModel editPropertyValueViewModel = JsonConvert.DeserializeObject<EditPropertyValueViewModel>(rowData, new JsonSerializerSettings
			{
				TypeNameHandling = TypeNameHandling.None
			});
			tblProperty tblProperty = this.propertyService.GetById(editPropertyValueViewModel.PropertyId);
			// The stored value, inheritance flag and name order replace whatever the row JSON
			// carried.
			editPropertyValueViewModel.Value = tblProperty.txtValue;
			editPropertyValueViewModel.NodeIdValue = tblProperty.NodeIdValue;
			editPropertyValueViewModel.Inherit = tblProperty.bolInheritable;
			editPropertyValueViewModel.NameOrder = tblProperty.intNameOrder;
			// A property counts as mandatory if it is mandatory for all, or if the service reports
			// it as mandatory on this node.
			editPropertyValueViewModel.Mandatory = (editPropertyValueViewModel.MandatoryForAll || propertyService.IsMandatoryOnObject(editPropertyValueViewModel.KindId, editPropertyValueViewModel.NodeId));
			editPropertyValueViewModel.LoadValues();
			return editPropertyValueViewModel;
		}

		public IEnumerable<string> EditPropertyValue(EditPropertyValueViewModel model, string value, ModelStateDictionary modelState = null)
		{
			List<string> list = new List<string>();
			try
			{
				// For data type 2 the text is parsed as a date and rewritten as day, month and
				// year separated by dot and space. Text that DateTime.Parse cannot read throws
				// FormatException, which is handled below as a date-format error.
				if (model.KindDataTypeId == 2 && !string.IsNullOrEmpty(value))
				{
					value = DateTime.Parse(value).ToString("dd. MM. yyyy");
				}
				if (model.IsTemplate)
				{
					// This is equivalent to MandatoryForAll || Mandatory.
					model.Mandatory = (model.MandatoryForAll ? model.MandatoryForAll : model.Mandatory);
					if (model.PropertyId == 0)
					{
						// With no property id yet, the value is written to each object in the
						// comma-separated ObjectIds. For "4,9", object 4 gets a new property if it
						// has none of this kind, and the existing property on object 9 is edited.
						List<int> list2 = API.Utils.StringExtensions.ToIntList(model.ObjectIds, ',');
						if (list2.Any())
						{
							foreach (int item in list2)
							{
								tblProperty tblProperty = propertyService.GetByObjectId(item, model.KindId);
								model.PropertyId = ((tblProperty != null) ? tblProperty.intPropertyId : 0);
								if (model.PropertyId == 0)
								{
									propertyService.Add(item, model.KindId, value, model.NameOrder, model.Inherit, model.Mandatory);
								}
								else
								{
									propertyService.Edit(model.PropertyId, value, model.NameOrder, model.Inherit, model.Mandatory);
								}
							}
							return list;
						}
						return list;
					}
					propertyService.Edit(model.PropertyId, value, model.NameOrder, model.Inherit, model.Mandatory);
				}
				else
				{
					// Ordinary objects are updated by property name on behalf of the current
					// person.
					Mimerex.API.AM.ObjectProperty.Update(PersonPrincipal.CurrentPersonId, model.NodeId, GetPropertyDictionary(model.Name, value), true);
				}
				return list;
			}
			catch (PropertyValueViolatesUniquenessException)
			{
				string value2 = string.Format(Localization.NotUniqueValue, value);
				list.Add(value2);
				if (modelState != null)
				{
					modelState.AddModelError("", value2);
				}
				return list;
			}
			catch (ObjectPropertyAutoActionException ex2)
			{
				list.Add(ex2.Message);
				if (modelState != null)
				{
					model.AutoActionErrorMessage = ex2.Message;
					// The text goes to AutoActionErrorMessage, and the empty model error only
					// marks the state as invalid.
					modelState.AddModelError("", "");
				}
				return list;
			}
			catch (Exception ex4)
			{
				if (ex4 is InvalidPropertyValueTypeException || ex4 is FormatException)
				{
					if (model.KindDataTypeId == 2)
					{
						string value3 = Localization.InsertDateInFormat;
						list.Add(value3);
						if (modelState != null)
						{
							modelState.AddModelError("DateTimeValue.Date", value3);
						}
						return list;
					}
					if (model.KindDataTypeId == 3)
					{
						string value4 = Localization.InsertNumberInFormat;
						list.Add(value4);
						if (modelState != null)
						{
							// Existing DoubleValue errors are removed so that only the
							// number-format message remains.
							modelState.Remove("DoubleValue");
							modelState.AddModelError("DoubleValue", value4);
						}
						return list;
					}
					// Type errors for data types other than 2 and 3 are rethrown unchanged.
					throw;
				}
				throw;
			}
		}

		/// <summary>
		/// Takes the value from the typed field that matches the kind. The returned message list is
		/// discarded, so callers see errors only through modelState.
		/// </summary>
		public void EditPropertyValue(EditPropertyValueViewModel model, ModelStateDictionary modelState)
		{
			this.EditPropertyValue(model, GetValue(model), modelState);
		}

		private string GetValue(EditPropertyValueViewModel model)
		{
			switch ((KindDataType.DataTypeId)model.KindDataTypeId)
			{
			case KindDataType.DataTypeId.Date:
				// Returns null when no date is entered. Otherwise the date is rendered with the
				// current culture before EditPropertyValue parses it.
				return model.DateTimeValue?.Date?.ToString();
			case KindDataType.DataTypeId.Number:
			{
				double? doubleValue = model.DoubleValue;
				if (!doubleValue.HasValue)
				{
					return null;
				}
				return doubleValue.GetValueOrDefault().ToString();
			}
			case KindDataType.DataTypeId.Text:
				return model.Value;
			case KindDataType.DataTypeId.User:
				return model.NodeIdValue.ToString();
			default:
				// Kinds not listed above save an empty string.
				return string.Empty;
			}
		}

		private Dictionary<string, string> GetPropertyDictionary(string name, string value)
		{
			return new Dictionary<string, string>
			{
				{
					name,
					value
				}
			};
		}
	}
}
