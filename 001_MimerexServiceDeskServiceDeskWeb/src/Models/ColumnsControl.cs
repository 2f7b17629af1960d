/*
 * Chooses a set of ticket columns for an MVC form, loads their stored values for one ticket and
 * writes edited values back. Each column is named as a "table.column" string. Configuration comes
 * either from ViewData through Configure or from posted fields through FetchFromRequest, and both
 * end in RefreshColumns, which rebuilds Values. Only tHdTicket columns on AllowedColumnstHdTicket
 * and any tHdTicketCust column survive CheckTableColumn. UpdateColumns logs each changed value,
 * updates the row, collects the names of the changed fields and queues a delayed notification for
 * custom apps and webhooks. SectionId selects the service columns that apply, and TicketId selects
 * the row that is read or written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Data;
using System.Web;
using System.Web.Mvc;
using Microsoft.Data.SqlClient;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.API.Common;
using Mimerex.API.Common.Model;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.SD;
using Mimerex.API.Utils;
using System.Net;
using ColumnValue = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.ColumnValue;
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
	public class ColumnsControl
	{
		/// <summary>
		/// These values match the row layout of AllowedTables and AllowedPartTables: index 0 holds
		/// the table name and index 1 the key column that is compared with the ticket id.
		/// </summary>
		private const int TABLEINDEX = 0;
		private const int KEYFIELDINDEX = 1;

		/// <summary>
		/// These fields are nullable so that Configure can tell "never set" from a set value. The
		/// SectionId getter reports -1 while _sectionId is unset, but setting SectionId to 0 or
		/// below stores 0.
		/// </summary>
		private int? _sectionId;
		private string _sectionName;
		private int? _ticketId;
		private bool? _filterColumnsBySection;
		private bool? _includeServiceColumns;
		private bool? _includeRequiredColumns;
		private HttpContextBase _httpContext;
		private string _requestPrefix;
		/// <summary>
		/// Raw comma-separated table.column lists posted with the form. When _forcedShowed is set,
		/// RefreshColumns uses these lists instead of computing the column set.
		/// </summary>
		private string _forcedShowed;
		private string _forceRequired;

		/// <summary>
		/// CheckTableColumn compares these names case-insensitively with DbType.ToString(). An
		/// allowed column of any other type makes it throw rather than be dropped.
		/// </summary>
		public string[] SupportedColumnTypes = new string[] { "bit", "int", "float", "datetime", "date", "nvarchar" };
		/// <summary>
		/// Entries are table.column strings that may carry spaces. RefreshColumns trims the show
		/// and required entries, and FilterColumn trims the ignore entries.
		/// </summary>
		private List<string> _showColumns = new List<string>();
		private List<string> _requiredColumns = new List<string>();
		private List<string> _ignoreColumns = new List<string>();

		public ColumnControlMode Mode { get; set; }

		public string ValidatorMessage { get; set; }

		public string Name { get; set; }

		public int TicketId
		{
			get
			{
				// Returns 0 while no ticket was set. The constructor stores -1, which is also not
				// positive.
				if (_ticketId.HasValue)
				{
					return _ticketId.Value;
				}
				return 0;
			}
			set
			{
				_ticketId = value;
				// The value is stored before CheckRights runs, so CheckRights already sees the new
				// TicketId. The ticket's own section then replaces any SectionId set earlier.
				if (value > 0)
				{
					CheckRights();
					tHdSection section = tHdTicket.GetSection(_ticketId.Value);
					if (section == null)
					{
						throw new Exception("Service not found");
					}
					SectionId = section.iHdSectionId;
				}
			}
		}

		public int SectionId
		{
			get
			{
				if (_sectionId.HasValue)
				{
					return _sectionId.Value;
				}
				return -1;
			}
			set
			{
				// Zero or a negative value resets the section without a database lookup. For
				// example, setting -5 makes the getter return 0.
				if (value <= 0)
				{
					_sectionId = 0;
					_sectionName = "";
					return;
				}

				using (ScopeInfo scope = ConnectionScope.Get())
				{
					tHdSection section = scope.Connection.Get<tHdSection>(value, scope.Transaction);
					// A section that has a removal date counts as missing, just like one that does
					// not exist.
					if (section == null || section.dHdSectionRemoved.HasValue)
					{
						throw new Exception("Service id " + value + " not found");
					}
					_sectionId = value;
					_sectionName = section.sHdSection;
				}
			}
		}

		public string SectionName
		{
			get
			{
				if (_sectionName == null)
				{
					return "";
				}
				return _sectionName;
			}
			set
			{
				// Null or empty resets the section to id 0. Any other name must resolve through
				// tHdSection.GetByName, or the setter throws.
				if (string.IsNullOrEmpty(value))
				{
					_sectionId = 0;
					_sectionName = "";
					return;
				}

				tHdSection section = tHdSection.GetByName(value);
				if (section != null)
				{
					_sectionId = section.iHdSectionId;
					_sectionName = value;
					return;
				}
				throw new Exception("Service " + value + " not found");
			}
		}

		public string ShowColumns
		{
			get
			{
				// Joins the list back with commas. The setter splits on ',' without trimming, so "
				// a.b" keeps its space until RefreshColumns trims it.
				return _showColumns.Reduce(",", s => s);
			}
			set
			{
				// The setter replaces the list rather than appending to it, and an empty string
				// leaves the list empty.
				_showColumns.Clear();
				if (!string.IsNullOrEmpty(value))
				{
					_showColumns.AddRange(value.Split(','));
				}
			}
		}

		public string RequiredColumns
		{
			get
			{
				return _requiredColumns.Reduce(",", s => s);
			}
			set
			{
				_requiredColumns.Clear();
				if (!string.IsNullOrEmpty(value))
				{
					_requiredColumns.AddRange(value.Split(','));
				}
			}
		}

		public string IgnoreColumns
		{
			get
			{
				return _ignoreColumns.Reduce(",", s => s);
			}
			set
			{
				_ignoreColumns.Clear();
				if (!string.IsNullOrEmpty(value))
				{
					_ignoreColumns.AddRange(value.Split(','));
				}
			}
		}

		public bool FilterColumnsBySection
		{
			get
			{
				return _filterColumnsBySection.HasValue && _filterColumnsBySection.Value;
			}
			set
			{
				// The value is assigned whenever it differs or was never set, so after any
				// assignment the backing field has a value.
				if (!_filterColumnsBySection.HasValue || _filterColumnsBySection.Value != value)
				{
					_filterColumnsBySection = value;
				}
			}
		}

		public bool IncludeServiceColumns
		{
			get
			{
				return _includeServiceColumns.HasValue && _includeServiceColumns.Value;
			}
			set
			{
				// Once assigned, even to false, the backing field has a value, so Configure no
				// longer reads IncludeServiceColumns from ViewData. IncludeRequiredColumns below
				// behaves the same way.
				if (!_includeServiceColumns.HasValue || _includeServiceColumns.Value != value)
				{
					_includeServiceColumns = value;
				}
			}
		}

		public bool IncludeRequiredColumns
		{
			get
			{
				return _includeRequiredColumns.HasValue && _includeRequiredColumns.Value;
			}
			set
			{
				if (!_includeRequiredColumns.HasValue || _includeRequiredColumns.Value != value)
				{
					_includeRequiredColumns = value;
				}
			}
		}

		public string CssClass { get; set; }

		/// <summary>
		/// Null until RefreshColumns runs. LoadColumns does nothing while it is null, and
		/// UpdateColumns rebuilds it first.
		/// </summary>
		public List<ColumnValue> Values { get; private set; }

		/// <summary>
		/// FetchFromRequest ORs the posted value into this flag. Starting from true, a request can
		/// never turn it off.
		/// </summary>
		public bool ShouldCheckRights { get; set; }

		public ColumnsControl(string name, HttpContextBase httpContext)
		{
			Mode = ColumnControlMode.Edit;
			// Setting -1 gives _ticketId a value without a rights check or section lookup, because
			// only positive ids trigger those.
			TicketId = -1;
			Values = null;
			Name = name;
			_httpContext = httpContext;
			_requestPrefix = null;
			// A "sectionId" request parameter is parsed with Int32.Parse, which throws on text
			// that is not numeric.
			if (httpContext != null && httpContext.Request.Params["sectionId"] != null)
			{
				SectionId = Int32.Parse(httpContext.Request.Params["sectionId"]);
			}
			ShouldCheckRights = true;
		}

		public void FetchFromRequest(ModelStateDictionary state)
		{
			if (_httpContext == null)
			{
				return;
			}

			string prefix = Name;
			// Three naming styles are tried in order. For Name "Cols" they are "Cols.SectionId",
			// "[Cols].SectionId" and the DynamicModel prefix followed by "[Cols].SectionId". The
			// first one present gives the key prefix.
			if (_httpContext.Request.Params[Name + ".SectionId"] != null)
			{
				prefix = Name;
			}
			else if (_httpContext.Request.Params["[" + Name + "].SectionId"] != null)
			{
				prefix = "[" + Name + "]";
			}
			else if (_httpContext.Request.Params[DynamicModel.ColumnsControlRequestKeyPrefix + "[" + Name + "].SectionId"] != null)
			{
				prefix = DynamicModel.ColumnsControlRequestKeyPrefix + "[" + Name + "]";
			}

			// If no style matched, the prefix stays Name. The overload below then finds no
			// SectionId and clears _requestPrefix.
			FetchFromRequest(prefix, state);
		}

		private void FetchFromRequest(string key, ModelStateDictionary state)
		{
			if (_httpContext == null)
			{
				return;
			}

			// A posted SectionId marks the prefix as valid. Without it, no other posted field
			// under that prefix is read.
			if (_httpContext.Request.Params[key + ".SectionId"] != null)
			{
				SectionId = Int32.Parse(_httpContext.Request.Params[key + ".SectionId"]);
			}
			else
			{
				key = null;
			}

			if (key != null)
			{
				if (_httpContext.Request.Params[key + ".ShouldCheckRights"] != null)
				{
					ShouldCheckRights |= bool.Parse(_httpContext.Request.Params[key + ".ShouldCheckRights"].GetFirstInSplit(','));
				}

				if (_httpContext.Request.Params[key + ".TicketId"] != null)
				{
					// TicketId is applied after SectionId, so the ticket's own section replaces
					// the posted one.
					TicketId = Int32.Parse(_httpContext.Request.Params[key + ".TicketId"]);
				}

				if (_httpContext.Request.Params[key + ".CssClass"] != null)
				{
					CssClass = _httpContext.Request.Params[key + ".CssClass"];
				}
				
				if (_httpContext.Request.Params[key + ".Showed"] != null)
				{
					_forcedShowed = _httpContext.Request.Params[key + ".Showed"];
				}

				if (_httpContext.Request.Params[key + ".Required"] != null)
				{
					_forceRequired = _httpContext.Request.Params[key + ".Required"];
				}


				// RefreshColumns reads posted values only while _requestPrefix is non-null, so the
				// prefix must be set before the call.
				_requestPrefix = key;
				RefreshColumns(true, state);
			}
			else
			{
				_requestPrefix = null;
			}
		}

		private void mapColumnFromStars(ScopeInfo scope, ColumnValue col)
		{
			// we want convert nOrder value to real iColumnValueId
			string fieldKey = "c-rating-" + col.Column.sColumn + "Hidden";
			int nOrderValue = 0;
			// The hidden rating field holds a star count. A count of n above 0 selects the value
			// row whose nOrder is 5 - n; for example, 4 stars gives nOrder 1. Input that is not
			// numeric, or 0, leaves Value untouched.
			if (int.TryParse(_httpContext.Request[fieldKey], out nOrderValue) && nOrderValue > 0)
			{
				int? val = scope.Connection.Query<int?>(@"select c.iColumnValueId from tColumn t
                                                            join tColumnValue c on t.iColumnId = c.liColumnId
                                                            where t.iColumnId = @id and c.nOrder = @val", new
				{
					id = col.Column.iColumnId,
					val = 5 - nOrderValue
				}, scope.Transaction).FirstOrDefault();

				// Value is replaced only when a matching value row with a positive id exists.
				if (val > 0)
				{
					col.Value = val;
				}
			}
		}

		private void mapColumnToStars(ScopeInfo scope, ColumnValue col)
		{
			if (col.Value != null)
			{
				// This is the inverse of mapColumnFromStars. The stored value id is turned into
				// its nOrder and then into a star count of 5 - nOrder; for example, nOrder 1 gives
				// 4 stars.
				int? nOrderValue = scope.Connection.Query<int?>(@"select c.nOrder from tColumn t
                                                            join tColumnValue c on t.iColumnId = c.liColumnId
                                                            where t.iColumnId = @id and c.iColumnValueId = @val", new
				{
					id = col.Column.iColumnId,
					val = (int)col.Value
				}, scope.Transaction).FirstOrDefault();

				// When nOrder is 0 or no row matches, Value keeps the raw value id.
				if (nOrderValue > 0)
				{
					col.Value = 5 - nOrderValue;
				}
			}
		}

		internal void CheckRequired()
		{
			// Runs only when a Required list was posted under the request prefix.
			if (_forceRequired == null || _forceRequired == "")
			{
				return;
			}

			// Names that match no column, or whose column is not in Values, are skipped. The first
			// required column with a null value throws, so only one error is raised per call.
			_forceRequired.Split(',').Map(tableDotColumn =>
			{
				var col = GetColumn(tableDotColumn);
				if (col == null)
				{
					return true;
				}

				var cv = Values.FirstOrDefault(c => c.Column.iColumnId == col.iColumnId);
				if (cv == null)
				{
					return true;
				}

				if (cv.Value == null)
				{
					// List-backed columns report the error on "prefix.column". Other columns
					// report it on "prefix.column.Value", which matches how their posted fields
					// are named.
					if (col.bUseColumnValue)
					{
						throw new ValidationException(_requestPrefix + "." + col.sColumn, Localization.FieldIsMandatory, new object[] { col.sTitle });
					}
					throw new ValidationException(_requestPrefix + "." + col.sColumn + ".Value", Localization.FieldIsMandatory, new object[] { col.sTitle });
				}

				return true;
			});
		}


		private void RefreshColumns(bool loadFromRequest, ModelStateDictionary state = null)
		{
			// Values is cleared first, so it stays null if an exception is raised while the new
			// list is built.
			Values = null;

			IEnumerable<string> showed = null; //from table
			IEnumerable<string> required = null;

			// Default path: the trimmed show list, plus service columns and required-only service
			// columns when those flags are set and a section is chosen. Union also removes
			// duplicate names.
			if (_forcedShowed == null)
			{
				showed = _showColumns.Select(col => col.Trim());
				var ticketType = tHdSection.GetType(SectionId);

				if (IncludeServiceColumns && SectionId > 0)
				{
					showed = showed.Union(GetServiceColumns(SectionId));
				}

				if (IncludeRequiredColumns && SectionId > 0)
				{
					var requiredOnlyColumns = GetServiceRequiredColumns(SectionId);
					showed = showed.Union(requiredOnlyColumns);
				}

				// A column is required if it is listed explicitly or if the service type requires
				// it when a ticket is created.
				required = _requiredColumns.Select(col => col.Trim());
				if (SectionId > 0)
				{
					required = required.Union(GetServiceRequiredColumns(SectionId));
				}

				// Only the default path is filtered. Forced lists from the request are used
				// untrimmed and unfiltered.
				showed = showed.Where(col => FilterColumn(col, ticketType));
			}
			else
			{
				showed = _forcedShowed.Split(','); //from table
				required = _forceRequired.Split(',');
			}

			// The Required flag is an exact string match against the required entries. An unknown
			// column name raises an HTTP 500 error instead of being skipped.
			Values = showed.Select(colTableAndName =>
			{
				var col = GetColumn(colTableAndName);
				if (col == null)
				{
					throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.InternalServerError, string.Format("Invalid column {0}", colTableAndName));
				}

				if (col.bUseColumnValue)
				{
					return new ColumnValueWithCustom()
					{
						Column = col,
						Required = required.Any(req => req == colTableAndName)
					};
				}

				// Special treatment is matched on the column name only, case-insensitively,
				// whatever the table.
				var tableAndColumnSpecial = SpecialTreatmentColumns.FirstOrDefault(s => s.Equals(col.sColumn, StringComparison.CurrentCultureIgnoreCase));
				if (tableAndColumnSpecial == null)
				{
					return new ColumnValue()
					{
						Column = col,
						Required = required.Any(req => req == colTableAndName)
					};
				}
				else if (tableAndColumnSpecial.Equals("Objects", StringComparison.CurrentCultureIgnoreCase))
				{
					return new DeviceColumnValue()
					{
						Column = col,
						Required = required.Any(req => req == colTableAndName)
					};
				}
				else if (tableAndColumnSpecial.Equals("sHdTicketGroup", StringComparison.CurrentCultureIgnoreCase))
				{
					return new ColumnValue()
					{
						Column = col,
						Required = required.Any(req => req == colTableAndName)
					};
				}
				else if (tableAndColumnSpecial.Equals("RelatedAccountId", StringComparison.CurrentCultureIgnoreCase))
				{
					return new TicketRelatedAccountColumnValue()
					{
						Column = col,
						Required = required.Any(req => req == colTableAndName)
					};
				}

				// Impact and Urgency end up here unless bUseColumnValue returned earlier. The null
				// entry is then dropped, because CheckTableColumn returns false for null.
				return null;

			}).Where(cv => CheckTableColumn(cv)).ToList();
			using (ConnectionScope.Get())
			{
				Values.Map(cv =>
				{
					// The stored value is loaded first, so on a post it is then overwritten by the
					// posted value.
					LoadValue(cv, TicketId);
					if (loadFromRequest && _requestPrefix != null && _httpContext != null)
					{
						object o = cv.FetchValue(_httpContext, _requestPrefix, state);
						cv.Value = o;
						if (cv.Value == null)
						{
							// An empty posted Impact or Urgency falls back to the ticket defaults
							// rather than staying null.
							if (cv.Column.sColumn.Equals("Impact", StringComparison.CurrentCultureIgnoreCase))
							{
								cv.Value = tHdTicket.DefaultImpact.iColumnValueId;
							}
							else if (cv.Column.sColumn.Equals("Urgency", StringComparison.CurrentCultureIgnoreCase))
							{
								cv.Value = tHdTicket.DefaultUrgency.iColumnValueId;
							}
						}

						// FetchValue can return an Exception for input it cannot parse. Its
						// message is kept in OriginalValue and Value is cleared, so the form can
						// show the error.
						if (cv.Value is Exception)
						{
							cv.OriginalValue = ((Exception)o).Message;
							cv.Value = null;
						}
					}

					return true;
				});
			}
		}

		public void LoadColumns()
		{
			// Reloads the stored values without rebuilding the column set. A TicketId of 0 or
			// below leaves the values as they are.
			LoadColumns(TicketId);
		}

		public void LoadColumns(int ticketId)
		{
			if (Values == null)
			{
				return;
			}

			Values.Map(cv =>
			{
				LoadValue(cv, ticketId);
				return true;
			});
		}

		private void LoadValue(ColumnValue cv, int ticketId)
		{
			if (ticketId > 0)
			{
				// The key column comes from the allow-lists: tHdTicket rows are matched on
				// iHdTicketId and tHdTicketCust rows on liHdTicketId.
				string joinKey = AllowedPartTables.Where(s => s[0].Equals(cv.Column.sTable, StringComparison.CurrentCultureIgnoreCase))
					.Union(AllowedTables.Where(s => s[0].Equals(cv.Column.sTable, StringComparison.CurrentCultureIgnoreCase)))
					.Select(s => s[1])
					.FirstOrDefault();

				using (var scope = ConnectionScope.Get())
				{
					var value = scope.Connection.Query<dynamic>("select [" + cv.Column.sTable + "].[" + cv.Column.sColumn + "] value"
							+ " from [" + cv.Column.sTable + "]"
							+ " where [" + cv.Column.sTable + "].[" + joinKey + "]=@id", new
							{
							    id = ticketId
							}, scope.Transaction).FirstOrDefault();

					// A missing ticket row yields null, not an exception.
					if (value == null)
					{
						cv.Value = null;
					}
					else
					{
						cv.Value = value.value;
					}

					//tady udělat check, jestli se jedná o sloupec s hodnotou hodnocení a pokud ano tak načíst hvězdičky
					if (Name == "FeedbackColumnsControl")
					{
						// The three feedback columns store value ids, but this control shows them
						// as stars, so they are converted after loading.
						if (cv.Column.sColumn == "FeedbackSolveSpeed" || cv.Column.sColumn == "FeedbackExpertise" || cv.Column.sColumn == "FeedbackProfessionality")
						{
							mapColumnToStars(scope, cv);
						}
					}
				}
				
			}
		}

		private tColumn GetColumn(string tableColumn)
		{
			// Expects "table.column", with the column at index 1 and the table at index 0. A
			// string without a dot throws IndexOutOfRangeException.
			string[] parts = tableColumn.Split('.');
			return tColumn.GetByTableName(parts[1], parts[0]);
		}

		private bool FilterColumn(string tableColumn, TicketType process)
		{
			try
			{
				// A column is kept only if it passes every check below. Any exception, such as a
				// name without a dot, also excludes it.
				string[] parts = tableColumn.Split('.');

				// colunm must be filtered because are filled by ticket model
				if (filterSystemColIfIncludeServiceColumns.Any(filtered => filtered == tableColumn))
				{
					return false;
				}

				// The column must be defined in tColumn; an id of 0 or below means it is not.
				if (tColumn.GetId(parts[1], parts[0]) <= 0)
				{
					return false;
				}

				// When filtering by section, the column must belong to the ticket type of the
				// chosen section.
				if (FilterColumnsBySection
					&& SectionId > 0
					&& !process.HaveColumn(parts[0], parts[1]))
				{
					return false;
				}

				return !_ignoreColumns.Any(ignored => ignored.Trim() == tableColumn);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private IEnumerable<string> GetServiceColumns(int sectionId)
		{
			if (sectionId <= 0)
			{
				return new List<string>();
			}

			// A null column list from the type counts as empty.
			IEnumerable<tColumn> colls = tHdSection.GetType(sectionId).Columns() ?? new List<tColumn>();
			// The deadline column is always offered for a service if it is defined, even when the
			// type does not list it.
			var deadlineColumn = tColumn.GetByTableName("dHdTicketDeadline", "tHdTicket");
			if (deadlineColumn != null)
			{
				colls = colls.Union(new List<tColumn>() { deadlineColumn });
			}

			return colls.Select(col => (col.sTable + "." + col.sColumn));
		}

		private IEnumerable<string> GetServiceRequiredColumns(int sectionId)
		{
			if (sectionId <= 0)
			{
				return new List<string>();
			}

			// Only columns required when a ticket is created are returned.
			var cols = tHdSection.GetType(sectionId).RequiredColumns(Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.TicketStateBehavior.BehaviorId.Create);
			if (cols == null)
			{
				return new List<string>();
			}

			return cols.Select(col => col.sTable + "." + col.sColumn);
		}

		public void AppendColumns(int sectionId, bool onlyRequired)
		{
			if (sectionId <= 0) return;

			// With onlyRequired, each column is both shown and required. Duplicates are not
			// removed here.
			if (onlyRequired)
			{
				var cols = GetServiceRequiredColumns(sectionId);
				_showColumns.AddRange(cols);
				_requiredColumns.AddRange(cols);
			}
			else
			{
				_showColumns.AddRange(GetServiceColumns(sectionId));
			}
		}

		public void Configure(ViewDataDictionary viewData, ColumnControlMode mode)
		{
			Mode = mode;
			CheckRights();

			// Posted configuration has already been applied, so ViewData must not change it.
			if (_requestPrefix != null) return;

			// insert ViewData values into the control
			if (viewData.ContainsKey("ShowColumns") && !string.IsNullOrEmpty((string)viewData["ShowColumns"]))
			{
				// ViewData columns are placed before the columns already in the list.
				var columns = ((string)viewData["ShowColumns"]).Split(',').ToList();
				columns.AddRange(_showColumns);
				_showColumns = columns;
			}
			if (viewData.ContainsKey("RequiredColumns") && !string.IsNullOrEmpty((string)viewData["RequiredColumns"]))
			{
				_requiredColumns.AddRange(((string)viewData["RequiredColumns"]).Split(','));
			}
			// Section and ticket come from ViewData only while unset. Because the constructor
			// always sets TicketId, _ticketId already has a value at this point.
			if (!_sectionId.HasValue && viewData.ContainsKey("SectionId") && (int)viewData["SectionId"] > 0)
			{
				SectionId = (int)viewData["SectionId"];
			}
			if (!_sectionId.HasValue && viewData.ContainsKey("SectionName") && !string.IsNullOrEmpty((string)viewData["SectionName"]))
			{
				SectionName = (string)viewData["SectionName"];
			}
			if (!_ticketId.HasValue && viewData.ContainsKey("TicketId") && (int)viewData["TicketId"] > 0)
			{
				TicketId = (int)viewData["TicketId"];
			}
			if (String.IsNullOrEmpty(ValidatorMessage) && viewData.ContainsKey("ValidatorMessage") && !string.IsNullOrEmpty((string)viewData["ValidatorMessage"]))
			{
				ValidatorMessage = (string)viewData["ValidatorMessage"];
			}

			// CssClass is taken from ViewData whenever the key exists, even if it is null.
			if (viewData.ContainsKey("CssClass"))
			{
				// rewrite every time
				CssClass = (string)viewData["CssClass"];
			}

			if (viewData.ContainsKey("IgnoreColumns") && !string.IsNullOrEmpty((string)viewData["IgnoreColumns"]))
			{
				_ignoreColumns.AddRange(((string)viewData["IgnoreColumns"]).Split(','));
			}
			if (!_includeServiceColumns.HasValue && viewData.ContainsKey("IncludeServiceColumns"))
			{
				_includeServiceColumns = (bool)viewData["IncludeServiceColumns"];
			}
			if (!_includeRequiredColumns.HasValue && viewData.ContainsKey("IncludeRequiredColumns"))
			{
				_includeRequiredColumns = (bool)viewData["IncludeRequiredColumns"];
			}

			// rewrote config
			RefreshColumns(false, null);
		}

		public void UpdateColumns(bool logChange = true)
		{
			UpdateColumns(TicketId, logChange);

		}

		public IEnumerable<CustomColumnsModel> ToApiCustomColumns() {
			return new List<CustomColumnsModel>()
			{
				new CustomColumnsModel()
				{
					// Both entries read Values lazily, so the column values are taken when the
					// result is enumerated, not when this method is called.
					EntityId = TicketId,
					CustomTableName = "tHdTicket",
					ColumnValues = Values.Where(cv => cv.Column.sTable == "tHdTicket")
						.Select( v => new Mimerex.API.Common.Model.ColumnValue()
						{
							ColumnName = v.Column.sColumn,
							Value = v.Value
						}
					)
				},
				new CustomColumnsModel()
				{
					EntityId = TicketId,
					CustomTableName = "tHdTicketCust",
					ColumnValues = Values.Where(cv => cv.Column.sTable == "tHdTicketCust")
						.Select( v => new Mimerex.API.Common.Model.ColumnValue()
						{
							ColumnName = v.Column.sColumn,
							Value = v.Value
						}
					)
				}
			};
		}

		public void UpdateColumns(int ticketId, bool logChange = true)
		{
			// Values is rebuilt from configuration only, without posted values.
			if (Values == null)
			{
				RefreshColumns(false);
			}

			// Read-only mode writes nothing, although the columns have already been rebuilt above.
			if (Mode == ColumnControlMode.Readonly)
			{
				return;
			}

			// Checked after the read-only test, so a read-only control accepts any ticket id.
			if (ticketId <= 0)
			{
				throw new ArgumentException(null, "ticketId");
			}

			// Collects "table.column" names of fields whose posted value differs from the stored
			// row.
			var CustomAutoActionProperties = new List<string>();

			using (ScopeInfo scope = ConnectionScope.Get())
			{				
				// This must run before the loop, because the loop overwrites the rows it compares
				// against.
				TicketAutoActionCheckForTable(ticketId, CustomAutoActionProperties, scope, "tHdTicket", "iHdTicketId");				
				TicketAutoActionCheckForTable(ticketId, CustomAutoActionProperties, scope, "tHdTicketCust", "liHdTicketId");				
	
				foreach (var v in Values)
				{
					//tady udělat check, jestli se jedná o sloupec s hodnotou hodnocení a pokud ano tak načíst hvězdičky
					if (Name == "FeedbackColumnsControl")
					{
						// Star counts are converted back to value ids before comparing and
						// writing.
						if (v.Column.sColumn == "FeedbackSolveSpeed" || v.Column.sColumn == "FeedbackExpertise" || v.Column.sColumn == "FeedbackProfessionality")
						{
							mapColumnFromStars(scope, v);
						}
					}

					string joinKey = AllowedPartTables.Where(s => s[0].Equals(v.Column.sTable, StringComparison.CurrentCultureIgnoreCase))
						.Union(AllowedTables.Where(s => s[0].Equals(v.Column.sTable, StringComparison.CurrentCultureIgnoreCase)))
						.Select(s => s[1])
						.FirstOrDefault();

					dynamic origValue = scope.Connection.Query<dynamic>("select [" + v.Column.sTable + " ].[" + v.Column.sColumn + "] as origValue" +
						" from [" + v.Column.sTable + "]" +
						" where [" + v.Column.sTable + "].[" + joinKey + "]=@id", new
						{
							id = ticketId
						}, scope.Transaction).FirstOrDefault();

					object origValue1 = null;
					if (origValue != null)
					{
						origValue1 = origValue.origValue;
					}

					// Equals compares the boxed values. The change is recorded for the current
					// person, or for the host id when no person is signed in.
					if (logChange && !Equals(origValue1, v.Value))
					{						
						int perId = PersonPrincipal.CurrentPersonId;
						if (perId == 0)
						{
							perId = HostModel.GetHostId();
						}
						//API in SD section, method New for tHdTicketChange
						Mimerex.API.SD.Ticket.NewTicketChange(
							ticketId,
							perId,
							"",
							"",
							origValue1,
							v.Value,
							v.Column.iColumnId);
						perId = 0;
					}

					// The parameter is typed from the column's SQL type, so a null value is still
					// sent with the right type.
					DynamicParameters paramsSet = new DynamicParameters();
					paramsSet.Add("value", v.Value, tColumn.ConvertSqlDbTypeToDbType(v.Column.DbType));
					paramsSet.Add("id", ticketId, DbType.Int32);
					// Zero affected rows means no row has that key, and this is treated as an
					// error.
					if (scope.Connection.Execute(@"
                        update [" + v.Column.sTable + "] set [" + v.Column.sColumn + @"]=@value where [" + joinKey + @"]=@id", paramsSet, scope.Transaction) == 0)
					{
						throw new Exception("No value updated! Probably nonexisting ticket id \"" + ticketId + "\".");
					}

					//user-editable solver order needs to update all tickets by same solver
					if (v.Column.sColumn.Equals("iHdTicketSolverOrder", StringComparison.CurrentCultureIgnoreCase)
						&& v.Column.sTable.Equals("tHdTicket", StringComparison.CurrentCultureIgnoreCase)
						&& v.Value != null
						&& !Equals(origValue1, v.Value))
					{
						// This runs only when a changed solver order collides with another ticket
						// of the same solver. That solver's tickets at or above the new order then
						// shift up by one; for example, with orders 1, 2 and 3, setting this
						// ticket to 2 moves the others at 2 and 3 to 3 and 4.
						scope.Connection.Execute(@"
						UPDATE tHdTicket
						SET iHdTicketSolverOrder = iHdTicketSolverOrder+1
						WHERE iHdTicketSolverOrder >= @iHdTicketSolverOrder
						AND iHdTicketId <> @iHdTicketId
						AND liHdTicketSolverPersonId = (SELECT liHdTicketSolverPersonId FROM tHdTicket WHERE iHdTicketId = @iHdTicketId)
						AND EXISTS(SELECT * FROM tHdTicket WHERE liHdTicketSolverPersonId = (SELECT liHdTicketSolverPersonId FROM tHdTicket WHERE iHdTicketId = @iHdTicketId) AND iHdTicketSolverOrder = @iHdTicketSolverOrder AND iHdTicketId <> @iHdTicketId)",
                            new { iHdTicketId = ticketId, iHdTicketSolverOrder = v.Value != null ? (int)v.Value : 0 }, scope.Transaction);
					}
				}

				// The person id is taken now and captured, because the notification runs later.
				int perId0 = PersonPrincipal.CurrentPersonId;
				if (perId0 == 0)
				{
					perId0 = HostModel.GetHostId();
				}

				// The closure captures the list of changed fields and passes it to the custom apps
				// and the webhook.
				scope.AddNotification(new Infrastructure.Data.DelayedNotification.Notification(
					() =>
					{
						var customAutoAction = new CustomAutoAction(ticketId, perId0);
						customAutoAction.AddProperty(CustomAutoActionProperties);
						customAutoAction.CallCustomApps(CustomAutoAction.Service.OnTicketChange);

						//3rd party webhook
						Mimerex.API.Common.Webhook.WhenRequestFieldChanged(
							ticketId, 
							perId0, 
							CustomAutoActionProperties);
					})
				);

				scope.Notification.Send();
			}
		}

		protected void TicketAutoActionCheckForTable(int ticketId, List<string> CustomAutoActionProperties, ScopeInfo scope, string tableName, string idColumnName) { 
			// The row is read through the legacy connection and transaction of the same scope.
			using (var cmd = new SqlCommand("select * from " + tableName +" where "+idColumnName+" = @iHdTicketId", scope.LegacyConnection, scope.LegacyTransaction))
			{
				cmd.Parameters.AddWithValue("iHdTicketId", ticketId);
				using (var reader = cmd.ExecuteReader())
				{
					if (reader.Read())
					{
						// If no row exists for the ticket, nothing is recorded for this table.
						foreach (ColumnValue v in Values.Where(v => tableName.Equals(v.Column.sTable)))
						{
							// A null new value counts as a change only when the stored value is
							// not NULL.
							if (v.Value == null && !reader.IsDBNull(reader.GetOrdinal(v.Column.sColumn)))
							{
								CustomAutoActionProperties.Add(v.Column.sTable + "." + v.Column.sColumn);
							}

							// A non-null value is compared with Equals against the boxed reader
							// value, so the stored type matters.
							if (v.Value != null && !v.Value.Equals(reader[v.Column.sColumn]))
							{
								CustomAutoActionProperties.Add(v.Column.sTable + "." + v.Column.sColumn);
							}
						}
					}
				}
			}
		}

		public bool CheckTableColumn(ColumnValue cv)
		{
			if (cv == null)
			{
				return false;
			}

			bool CheckTableColumn = false;
			// tHdTicket columns pass only if they appear in AllowedColumnstHdTicket. For example,
			// tHdTicket.Impact passes, while a column not in that list returns false.
			if (AllowedPartTables.Any(s => s[0].Equals(cv.Column.sTable, StringComparison.CurrentCultureIgnoreCase))
				&& cv.Column.sTable.Equals("tHdTicket", StringComparison.CurrentCultureIgnoreCase)
				&& AllowedColumnstHdTicket.Any(s => s.Equals(cv.Column.sColumn, StringComparison.CurrentCultureIgnoreCase)))
			{
				CheckTableColumn = true;
			}

			// Any column of tHdTicketCust passes.
			if (!CheckTableColumn && AllowedTables.Any(s => s[0].Equals(cv.Column.sTable, StringComparison.CurrentCultureIgnoreCase)))
			{
				CheckTableColumn = true;
			}

			if (CheckTableColumn)
			{
				if (!SupportedColumnTypes.Contains(cv.Column.DbType.ToString(), StringComparer.CurrentCultureIgnoreCase))
				{
					throw new Exception("Unsupported data type " + cv.Column.DbType.ToString() + " for column " + cv.Column.sColumn + " in table " + cv.Column.sTable + "!");
				}
			}

			return CheckTableColumn;
		}

		protected void CheckRights()
		{
			if (!ShouldCheckRights)
			{
				return;
			}

			// The check applies only to positive ticket ids. It throws a Forbidden HTTP error with
			// the localized message.
			if (TicketId > 0 && !tHdTicket.CanRead(TicketId, PersonPrincipal.CurrentPersonId))
			{
				throw new Infrastructure.CustomHttpException(System.Net.HttpStatusCode.Forbidden, String.Format(Localization.AccessDeniedText, TicketId));
			}
		}

		/// <summary>
		/// The list is empty, so this test in FilterColumn removes no column.
		/// </summary>
		protected static string[] filterSystemColIfIncludeServiceColumns = { };

		/// <summary>
		/// Each row holds a table name and the key column that is compared with the ticket id.
		/// </summary>
		public static string[][] AllowedTables = new string[][]
		{
			new string[] { "tHdTicketCust", "liHdTicketId"}
		};

		public static string[][] AllowedPartTables = new string[][]
		{
			new string[] { "tHdTicket", "iHdTicketId"}
		};

		/// <summary>
		/// Names are compared case-insensitively in CheckTableColumn.
		/// </summary>
		public static string[] AllowedColumnstHdTicket = new string[]
		{
			"mHdTicketNotice", "sHdTicketGroup", "sHdTicketDeviceCode", "dHdTicketDeadline", "iHdTicketSolverOrder", "Impact",
			"Urgency", "FeedbackGeneral", "FeedbackSolveSpeed", "FeedbackProfessionality", "FeedbackExpertise", "FeedbackComment", "RelatedAccountId"
		};

		/// <summary>
		/// These names select a ColumnValue subtype in RefreshColumns, or drop the column there.
		/// </summary>
		public static string[] SpecialTreatmentColumns = new string[]
		{
			"sHdTicketGroup", "Impact","Urgency", "RelatedAccountId"
		};

		public class DeviceColumnValue : ColumnValue
		{
			private IObjectService nodeService = new ObjectService();
			public string stringValue
			{
				get
				{
					// Value is cast to int as a node id, and the name comes from ObjectService. It
					// is empty when Value is null.
					if (Value != null)
					{
						return nodeService.GetNodeName((int)Value);
					}
					return "";
				}
			}
		}

		public class TicketRelatedAccountColumnValue : ColumnValue
		{
			public string stringValue
			{
				get
				{
					// Value is cast to int as an account id, and the name comes from
					// tAccount.GetName. It is empty when Value is null.
					if (Value != null)
					{
						return tAccount.GetName((int)Value);
					}
					return "";
				}
			}
		}
	}
}
