/*
 * Models the columns placed on a ticket form editor and the custom ticket fields created for it.
 * ColumnModel is one placed column. Its table and column pair picks a special kind and a template
 * variable token, and an AutoMapper profile fills it from a tColumn row. NewFieldEditModel maps a
 * user-facing field type plus flags to a SQL type and back, and loads a stored column with its
 * choice values. It also syncs choice values posted as JSON with the stored ones.
 * NewFieldColumnValues loads choice values in order and compares them by value id and column id,
 * and the sync's List.Remove depends on that comparison.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.tblDict;
using AutoMapper;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections.FormEditor
{
	public class ColumnModel : ItemModel
	{
		private class AutoMapperProfile : Profile
		{
			public AutoMapperProfile()
			{
				// Every column mapped from a tColumn row gets Type OnlyFormColumn, whatever the
				// row holds.
				CreateMap<Database.tColumn, ColumnModel>()
					.ForMember(dest => dest.Type, opt => opt.MapFrom(src => Models.Sections.FormEditor.ColumnType.OnlyFormColumn))
					.ForMember(dest => dest.TableName, m => m.MapFrom(src => src.sTable))
					.ForMember(dest => dest.ColumnName, m => m.MapFrom(src => src.sColumn))
					.ForMember(dest => dest.Id, m => m.MapFrom(src => src.iColumnId))
					.ForMember(dest => dest.Title, m => m.MapFrom(src => src.sTitle));
			}
		}

		public List<SuggestDictModel> ObjectClassesSuggests { get; set; } = new List<SuggestDictModel>();

		public string ColumnName { get; set; }

		public string TableName { get; set; }

		public bool IsNameShown { get; set; }

		public bool Required { get; set; }

		/// <summary>
		/// With TableName "tHdTicketCust" and ColumnName "Foo" this gives "[$tHdTicketCust.Foo$]";
		/// any other table gives the short form "[$Foo$]".
		/// </summary>
		public string Variable => "tHdTicketCust".Equals(TableName) ? "[$" + TableName + "." + ColumnName + "$]" : "[$" + ColumnName + "$]";

		public ColumnType Type { get; set; }

		public SpecificColumnType SpecificColumnType
		{
			get
			{
				// The key joins table and column with a dot, so "tHdTicket" plus "sHdTicket" gives
				// RequestName; every other pair, including unset names (key "."), falls to Common.
				switch (TableName + "." + ColumnName)
				{
					case "tHdTicket.Objects": return SpecificColumnType.Objects;
					case "tHdTicket.RequestedForPersonId": return SpecificColumnType.RequestedFor;
					case "tHdTicket.sHdTicket": return SpecificColumnType.RequestName;
					case "tHdTicket.liHdTicketSlaId": return SpecificColumnType.SLA;
					default: return SpecificColumnType.Common;
				}
			}
		}

		public ColumnModel()
		{
		}

		/// <summary>
		/// Only the ItemModel members and Type are copied; ColumnName and TableName stay null, so
		/// the copy's SpecificColumnType is Common.
		/// </summary>
		public ColumnModel(ColumnModel other)
		{
			Id = other.Id;
			Title = other.Title;
			Order = other.Order;
			Type = other.Type;
		}

		/// <summary>
		/// The model's sTable override is "tHdTicketCust" and its sColumn is its title, so the new
		/// column's Variable uses the table-qualified token.
		/// </summary>
		public static ColumnModel GetColumnFromNewField(NewFieldEditModel model) =>
			new ColumnModel
			{
				Id = model.iColumnId,
				ColumnName = model.sColumn,
				TableName = model.sTable,
				Title = model.sTitle,
				Type = ColumnType.OnlyFormColumn
			};

		public override string ToString() => Title;

		/// <summary>
		/// Returns a localized suffix in parentheses for System and Mandatory columns, and an empty
		/// string for any other type.
		/// </summary>
		public string ToStringAddition()
		{
			var value = "";
			switch (Type)
			{
				case ColumnType.System:
					value = " (" + Resources.Localization.SystemColumn + ")";
					break;
				case ColumnType.Mandatory:
					value = " (" + Resources.Localization.MandatoryColumn + ")";
					break;
			}
			return value;
		}
	}
	public class NewFieldEditModel : CustomItemEditModel
	{
		[Display(Name = "FieldType", ResourceType = typeof(Resources.Localization))]
		public string TypeName { get; set; }

		/// <summary>
		/// The list is rebuilt on every read and sorted by localized text, with Text preselected.
		/// </summary>
		public IEnumerable<SelectListItem> TypeList =>
			new List<SelectListItem>
			{
				new SelectListItem { Text = Resources.Localization.Date, Value = FieldTypes.Date.ToString() },
				new SelectListItem { Text = Resources.Localization.DateTime, Value = FieldTypes.DateTime.ToString() },
				new SelectListItem { Text = Resources.Localization.Number, Value = FieldTypes.Number.ToString() },
				new SelectListItem { Text = Resources.Localization.Choice, Value = FieldTypes.Choice.ToString() },
				new SelectListItem { Text = Resources.Localization.Text, Value = FieldTypes.Text.ToString(), Selected = true },
				new SelectListItem { Text = Resources.Localization.User, Value = FieldTypes.User.ToString() }
			}.OrderBy(x => x.Text).ToList();

		public bool IsFloat { get; set; }

		public bool IsBit { get; set; } = true;

		public bool AllowDifferentValues { get; set; }

		public override SqlDbType DbType
		{
			get
			{
				// If TypeName does not parse, nothing is thrown and type keeps FieldTypes' default
				// value.
				Enum.TryParse(TypeName, true, out FieldTypes type);
				switch (type)
				{

					case FieldTypes.Text: return SqlDbType.NVarChar;
					case FieldTypes.Number: return IsFloat ? SqlDbType.Float : SqlDbType.Int;
					case FieldTypes.DateTime: return SqlDbType.DateTime;
					case FieldTypes.Date: return SqlDbType.Date;
					// IsBit defaults to true, so a choice field is Bit unless it is cleared; then
					// AllowDifferentValues chooses NVarChar over Int.
					case FieldTypes.Choice: return IsBit ? SqlDbType.Bit :
							(AllowDifferentValues ? SqlDbType.NVarChar : SqlDbType.Int);
					case FieldTypes.User: return SqlDbType.Int;
					default: return SqlDbType.NVarChar;
				}
			}
		}

		/// <summary>
		/// Reverses DbType: NVarChar with column values gives Choice, Int with typeFromDb "user"
		/// gives User, Float without column values gives Number, and SQL types not listed give
		/// Choice.
		/// </summary>
		public static FieldTypes ToUserFriendlyType(string typeFromDb, SqlDbType type, bool useColumnValue)
		{
			switch (type)
			{
				case SqlDbType.NVarChar:
					{
						return useColumnValue ? FieldTypes.Choice : FieldTypes.Text;
					}

				case SqlDbType.Bit:
					{
						return FieldTypes.Choice;
					}

				case SqlDbType.Float:
				case SqlDbType.Int:
					{
						if (typeFromDb == "user")
						{
							return FieldTypes.User;
						}

						return useColumnValue ? FieldTypes.Choice : FieldTypes.Number;
					}

				case SqlDbType.DateTime: return FieldTypes.DateTime;
				case SqlDbType.Date: return FieldTypes.Date;

				default: return FieldTypes.Choice;
			}
		}

		public override string sTable => "tHdTicketCust";

		public override string sColumn => sTitle;

		/// <summary>
		/// Lowercases the friendly name, so User becomes "user", the form ToUserFriendlyType
		/// compares typeFromDb against.
		/// </summary>
		public override string DbTypeName => TypeName.ToLower();

		public override bool MaximumLength => Multiline;

		/// <summary>
		/// Parses the inherited Type string; Text and Choice get a length of 256, and other types
		/// get null.
		/// </summary>
		public override int? Length
		{
			get
			{
				Enum.TryParse(Type, true, out FieldTypes type);
				return type == FieldTypes.Text || type == FieldTypes.Choice ? 256 : (int?)null;
			}
		}

		public string ColumnValuesString { get; set; }

		public IEnumerable<NewFieldColumnValues> ColumnValues { get; set; } = new List<NewFieldColumnValues>();

		/// <summary>
		/// Drag and drop is offered only for flat lists of at most 100 values; 101 values, or any
		/// value with a parent, turns it off.
		/// </summary>
		public bool ShowDragAndDropEditor => ColumnValues.Count() <= 100 && ColumnValues.All(x => !x.ParentValue.HasValue);

		/// <summary>
		/// Loads the base column inside one ConnectionScope and derives the flags from its SQL
		/// type. AllowDifferentValues is set only for an NVarChar choice column, and choice values
		/// are read only when bUseColumnValue is set.
		/// </summary>
		public static NewFieldEditModel GetById(int id)
		{
			using (ConnectionScope.Get())
			{
				var col = CustomItemEditModel.GetById(id);
				var result = new NewFieldEditModel
				{
					iColumnId = col.iColumnId,
					sTitle = col.sTitle,
					mDescription = col.mDescription,
					Multiline = col.Multiline,
					bUseColumnValue = col.bUseColumnValue,
					IsFloat = col.DbType == SqlDbType.Float,
					IsBit = col.DbType == SqlDbType.Bit,
					Localize = col.Localize,
					AllowDifferentValues = col.DbType == SqlDbType.NVarChar && col.bUseColumnValue,
					TypeName = ToUserFriendlyType(col.Type, col.DbType, col.bUseColumnValue).ToString(),
					RoleId = col.RoleId
				};
				if (result.bUseColumnValue)
				{
					result.ColumnValues = NewFieldColumnValues.GetColumnValuesById(result.iColumnId);
				}

				return result;
			}
		}

		/// <summary>
		/// columns holds the stored values, and ColumnValuesString holds the posted list in display
		/// order. Posted items whose id matches a stored one update that one; other items are
		/// created under this column. nOrder is numbered from 1 in posted order. The caller's list
		/// is changed: stored values that were matched are removed from it.
		/// </summary>
		public void CreateOrUpdateColumnValues(List<NewFieldColumnValues> columns)
		{
			try
			{
				// TypeNameHandling None keeps the JSON from choosing which .NET types get created.
				ColumnValues = Newtonsoft.Json.JsonConvert.DeserializeObject<List<NewFieldColumnValues>>(ColumnValuesString, new Newtonsoft.Json.JsonSerializerSettings()
				{
					TypeNameHandling = Newtonsoft.Json.TypeNameHandling.None
				});
				var itemOrder = 1;
				foreach (var item in ColumnValues)
				{
					var columnValue = columns.FirstOrDefault(x => x.iColumnValueId == item.iColumnValueId);
					if (columnValue != null)
					{
						columnValue.mColumnValue = columnValue.ColumnValueShort = item.mColumnValue;
						columnValue.nOrder = itemOrder;
						columnValue.CreateOrUpdate(false);
					}
					else
					{
						item.liColumnId = iColumnId;
						item.ColumnValueShort = item.mColumnValue;
						item.nOrder = itemOrder;
						item.CreateOrUpdate(false);
					}
					itemOrder++;
					// When nothing matched, columnValue is null and nothing is removed.
					columns.Remove(columnValue);
				}
				// Stored values left here had no posted counterpart, so they are deleted.
				foreach (var column in columns)
				{
					Database.tColumnValue.Delete(column.liColumnId, column.iColumnValueId);
				}
				using (var cs = ConnectionScope.Get())
				{
					// Runs after all writes and deletes so the paths reflect the final value set.
					Database.tColumnValue.UpdateColumnValuePath(cs, iColumnId);
				}
			}
			catch (Exception)
			{
				// Clears ColumnValues and rethrows; writes that already happened are not undone
				// here.
				ColumnValues = new List<NewFieldColumnValues>();
				throw;
			}
		}

		/// <summary>
		/// Returns true only when no ticket type column and no new-ticket form column links this
		/// column to a section outside the comma-separated sectionsIds; Dapper expands the parsed
		/// id list into the IN clauses.
		/// </summary>
		public static bool CanBeEdited(int columnId, string sectionsIds)
		{
			using (var cs = ConnectionScope.Get())
			{
				return !cs.Connection.Query(@"
select TS.iHdSectionId as SectionId, TTC.TicketTypeId from TicketTypeColumn TTC 
join tHdSection TS on  TTC.TicketTypeId = TS.TicketTypeId
where TTC.ColumnId = @columnId and iHdSectionId not in @sectionsIds
union 
select SectionId, TS.TicketTypeId as TicketTypeId from NewTicketFormColumn NTFC 
join tHdSection TS on  NTFC.SectionId = TS.iHdSectionId
where ColumnId = @columnId and SectionId not in @sectionsIds",
				new { columnId, sectionsIds = sectionsIds.ToIntList(',') }, cs.Transaction).Any();
			}
		}
	}

	[System.Diagnostics.DebuggerDisplay("id: {iColumnValueId}, columnId: {liColumnId}, value: {mColumnValue}, order: {nOrder}")]
	public class NewFieldColumnValues : EditColumnValueModel
	{
		public static IEnumerable<NewFieldColumnValues> GetColumnValuesById(int id)
		{
			using (var cs = ConnectionScope.Get())
			{
				// Values come back ordered by nOrder, the order CreateOrUpdateColumnValues
				// assigns.
				return cs.Connection.Query<NewFieldColumnValues>("select * from tColumnValue where liColumnId = @id order by nOrder",
					new { id }, cs.Transaction);
			}
		}

		/// <summary>
		/// Two values are equal when both value id and column id match, whatever their text.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is NewFieldColumnValues))
			{
				return false;
			}
			var anotherObj = obj as NewFieldColumnValues;

			return iColumnValueId.Equals(anotherObj.iColumnValueId) && liColumnId.Equals(anotherObj.liColumnId);
		}

		/// <summary>
		/// The hash combines the same two ids, so equal values hash equally.
		/// </summary>
		public override int GetHashCode() => unchecked((13 * 7 + liColumnId.GetHashCode()) * 7 + iColumnValueId.GetHashCode());
	}
}
