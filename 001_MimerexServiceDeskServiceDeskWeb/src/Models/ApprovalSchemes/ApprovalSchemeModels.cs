/*
 * Holds the admin grid that lists approval schemes and the static data operations behind scheme
 * editing. ApprovalSchemesGrid follows the same pattern as the items grid: its select response
 * runs one SQL query that covers each scheme not soft-deleted. For each scheme, the query flags
 * whether tickets already use its items and lists the ticket types whose states point at it.
 * ApprovalSchemeModel loads a scheme with its items and usage, saves its general fields, and
 * soft-deletes, copies and replaces schemes through ConnectionScope connections using Dapper.
 * ReplaceScheme chains CopySchemes, a TicketState update and DeleteSchemes, moving states onto a
 * fresh copy and hiding the original.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;
using Dapper.Contrib.Extensions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.ApprovalSchemes
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class ApprovalSchemesGrid : WebGrid
    {
        public const string PROFILE_NAME = "Hd\\ApprovalSchemesListCtrl";

        public ApprovalSchemesGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// The dictionary is ignored. This grid has no per-instance filter, so it only delegates to
        /// the parameterless constructor, which also loads state.
        /// </summary>
        public ApprovalSchemesGrid(Dictionary<string, string> additionalData) : this()
        {
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_ApprovalSchemes_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new ApprovalSchemesSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ApprovalSchemesSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model,
            ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            switch (model.callback)
            {
                case "select":
                    resp = new ApprovalSchemesSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
                default:
                    break;
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect,
                EGridListHeaderDataFlag.gccfNoFilter | EGridListHeaderDataFlag.gccfAlignCenter | EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn<ColumnIds>(Localization.Scheme, ColumnIds.Scheme, SqlDbType.NVarChar, flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Description, ColumnIds.Description, SqlDbType.NVarChar, flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.UsedInProcesses, ColumnIds.UsedInProcesses, SqlDbType.NVarChar, flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.LockedForEditing, ColumnIds.LockedForEditing, SqlDbType.Bit, flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.StepsApprovedAutomatically, ColumnIds.AutoApproveStepsSameApprover, SqlDbType.Bit, flags: EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);

            // Hidden columns carry the row id plus fields the view can read. CanBeDeleted and
            // LockedForEditing come from the query.
            AddDataColumn("ApprovalSchemeId", true);
            AddDataColumn("ApprovalSchemeCreated", false);
            AddDataColumn("CanBeDeleted", false);
            AddDataColumn("LockedForEditing", false);
        }

        public override string DefaultSortExpression()
        {
            return "Scheme ASC";
        }

        public enum ColumnIds
        {
            Scheme = 0,
            Description,
            UsedInProcesses,
            LockedForEditing,
            AutoApproveStepsSameApprover,
            cCheckBoxSelect
        }


        public class ApprovalSchemesSelectResponse : SelectCallbackResponse
        {
            public ApprovalSchemesSelectResponse(ApprovalSchemesGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public ApprovalSchemesSelectResponse(CallbackModel model, ApprovalSchemesGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // LockedForEditing is 1 when any ticket approval item references one of this
                // scheme's items, the same test CanBeEditedOrDeleted makes. UsedInProcesses
                // concatenates ',' plus TicketType for each active TicketState row pointing at the
                // scheme, and STUFF strips the leading comma. For example, rows for types A and B
                // give ",A,B" and then "A,B". When there are no such rows the value is NULL, which
                // makes CanBeDeleted 1. Soft-deleted schemes are filtered out by
                // dApprovalSchemaRemoved.
                _query = @"
SELECT tas.iApprovalSchemaId as ApprovalSchemeId,
        sApprovalSchema AS Scheme,
        AutoApproveStepsSameApprover,
        mApprovalSchemaDescription AS Description,
    	CASE WHEN EXISTS (
			SELECT TOP 1 0 FROM tHdTicket t
				JOIN tHdTicketApproval ta on t.ApprovalId = ta.iHdTicketApprovalId
				JOIN tHdTicketApprovalItem ai on ta.iHdTicketApprovalId = ai.liHdTicketApprovalItemHdTicketApprovalId
				JOIN tApprovalSchemaItem si on ai.liHdTicketApprovalItemApprovalSchemaItemId = si.iApprovalSchemaItemId
			WHERE si.liApprovalSchemaItemApprovalSchemaId = tas.iApprovalSchemaId
		) THEN CAST(1 AS bit) ELSE CAST(0 AS bit) end AS LockedForEditing,
       dApprovalSchemaCreated AS ApprovalSchemeCreated,
	   dApprovalSchemaRemoved AS ApprovalSchemeRemoved,
       p.UsedInProcesses,
	   CASE WHEN p.UsedInProcesses IS NULL THEN 1 ELSE 0 END CanBeDeleted
FROM tApprovalSchema tas
LEFT JOIN
  (SELECT t2.ApprovalSchemaId,
          STUFF(
                  (SELECT ',' + CAST(TicketType AS varchar)
                   FROM
                     (SELECT TicketType, ApprovalSchemaId
                      FROM TicketState TS
                      LEFT JOIN TicketType TT ON TS.TicketTypeId = TT.id
                      WHERE (ApprovalSchemaId IS NOT NULL and Removed is null) ) t1
                   WHERE t1.ApprovalSchemaId =t2.ApprovalSchemaId
                     FOR XML PATH('')), 1, 1, '') AS UsedInProcesses  
   FROM
     (SELECT TicketType,
             ApprovalSchemaId
      FROM TicketState TS
      LEFT JOIN TicketType TT ON TS.TicketTypeId = TT.id
      WHERE (ApprovalSchemaId IS NOT NULL and Removed is null) ) t2
   GROUP BY t2.ApprovalSchemaId) p ON tas.iApprovalSchemaId = p.ApprovalSchemaId
  Where dApprovalSchemaRemoved is null 
";
            }
        }
    }

    /// <summary>
    /// Builds a fresh schemes grid, so each new model has its columns declared and its state
    /// loaded.
    /// </summary>
    public class ApprovalSchemesModel
    {
        public ApprovalSchemesGrid Grid{ get; set; }
     

        public ApprovalSchemesModel()
        {

            Grid = new ApprovalSchemesGrid();
        }
    }
    public class ApprovalSchemeModel
    {
        public tApprovalSchema General{ get; set; }
        public IEnumerable<tApprovalSchemaItem> SchemeItems{ get; set; }
        public ICollection<ApprovalSchemeUsedInProcesses> UsedInProcesses { get; set; }

        /// <summary>
        /// Gives a placeholder scheme with id 0 and the localized Removed_1 name, so views see a
        /// named General without a database read. GetApprovalScheme overwrites it.
        /// </summary>
        public ApprovalSchemeModel()
        {
            General = new tApprovalSchema()
            {
                iApprovalSchemaId = 0,
                sApprovalSchema = Localization.Removed_1
            };
        }

        /// <summary>
        /// Combines three separate lookups for the same id: the scheme row, its items and the
        /// processes that use it.
        /// </summary>
        public static ApprovalSchemeModel GetApprovalScheme(int id)
        {
            return new ApprovalSchemeModel()
            {
                General = tApprovalSchema.GetSchemaById(id),
                SchemeItems = tApprovalSchemaItem.GetItemsForSchema(id),
                UsedInProcesses = ApprovalSchemeUsedInProcesses.GetProcessesSchemaIsUsedIn(id)
            };
        }

        public static tApprovalSchema GetGeneralApprovalScheme(int id)
        {
            return tApprovalSchema.GetSchemaById(id);
        }

        /// <summary>
        /// Id 0 means a new scheme. It gets a UTC creation time and is inserted; any other id
        /// updates the existing row. When no exception is thrown, the method returns true.
        /// </summary>
        public static bool CreateOrUpdateGeneral(tApprovalSchema model)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (model.iApprovalSchemaId != 0)
                {
                    scope.Connection.Update(model, scope.Transaction);
                }
                else
                {
                    model.dApprovalSchemaCreated = DateTime.UtcNow;
                    scope.Connection.Insert(model, scope.Transaction);
                }
                return true;
            }
        }

        /// <summary>
        /// Soft delete: rows stay in the table and get a removal time, which the grid query uses to
        /// hide them.
        /// </summary>
        public static void DeleteSchemes(string ids)
        {
            // An empty parsed list returns before any connection is opened.
            var idList = ids.ToIntList();
            if(idList.Count() == 0)
            {
                return;
            }
            using (var scope = ConnectionScope.Get())
            {
                // Dapper expands the list in "in @schemeIds" into one parameter per id.
                scope.Connection.Query("update tApprovalSchema set dApprovalSchemaRemoved = @date where iApprovalSchemaId in @schemeIds", new {date = DateTime.UtcNow, schemeIds = idList}, scope.Transaction);
            }
        }
        /// <summary>
        /// Swaps a scheme for an edited-ready copy. The original is copied first, so the new id
        /// exists before TicketState rows are pointed at it. The original is then soft-deleted, and
        /// its item rows stay in tApprovalSchemaItem. A null or empty id returns without changes.
        /// CopySchemes and DeleteSchemes each call ConnectionScope.Get themselves.
        /// </summary>
        public static void ReplaceScheme(string id)
        {
            using (var scope = ConnectionScope.Get())
            {
                if (string.IsNullOrEmpty(id))
                {
                    return;
                }

                // Takes only the first new id, so id is expected to hold a single scheme.
                var newSchemeId = CopySchemes(id).FirstOrDefault();

                scope.Connection.Query("update TicketState set ApprovalSchemaId = @newSchemeId where ApprovalSchemaId = @id", new { newSchemeId = newSchemeId, id = id }, scope.Transaction);

                DeleteSchemes(id);
            }
        }

        /// <summary>
        /// Accepts a comma-separated id string and returns the new ids in the same order. For
        /// example, "3,7" creates two schemes and returns their two new ids. A null or empty string
        /// returns an empty list.
        /// </summary>
        public static IEnumerable<int> CopySchemes(string ids)
        {
            using (var scope = ConnectionScope.Get())
            {
                var copiedSchemesIds = new List<int>();

                if (string.IsNullOrEmpty(ids))
                {
                    return copiedSchemesIds;
                }


                foreach (var id in ids.Split(','))
                {
                    var model = scope.Connection.Query<tApprovalSchema>("select * from tApprovalSchema where iApprovalSchemaId = @id", new {id = id }, scope.Transaction).SingleOrDefault();
                    // Resetting the key to 0 lets Insert add a new row instead of addressing the
                    // source scheme.
                    model.iApprovalSchemaId = 0;
                    // Prefixes the name with the lowercased localized Copy word, so "Travel"
                    // becomes that word followed by " Travel".
                    model.sApprovalSchema = $"{Localization.Copy.ToLower()} {model.sApprovalSchema}";
                    scope.Connection.Insert(model, scope.Transaction);
                    // Copies every item of the source scheme in one insert-select, keeping order,
                    // authority flags, expiration, custom values and URL, and re-parenting the
                    // items to the new id. This relies on Insert having written the new key back
                    // into model.iApprovalSchemaId.
                    scope.Connection.Query<int>(@"insert into tApprovalSchemaItem (liApprovalSchemaItemApprovalSchemaId,
									     iApprovalSchemaItemOrder,liApprovalSchemaItemAuthorityRoleId,
									 bApprovalSchemaItemAuthorityManagerOfUser,bApprovalSchemaItemAuthorityRootManagerOfUser,
									 nExpirationHours,sCustom,
									 sApprovalSchemaItemCustomUrl,AutoApproveByRequester,AuthorityRequester,
									 OnlyRequesterOrHisManager)  select @newSchemeId,
									     iApprovalSchemaItemOrder,liApprovalSchemaItemAuthorityRoleId,
									 bApprovalSchemaItemAuthorityManagerOfUser,bApprovalSchemaItemAuthorityRootManagerOfUser,
									 nExpirationHours,sCustom,
									 sApprovalSchemaItemCustomUrl,AutoApproveByRequester,AuthorityRequester,
									 OnlyRequesterOrHisManager from tApprovalSchemaItem where liApprovalSchemaItemApprovalSchemaId = @id
                ", new { newSchemeId = model.iApprovalSchemaId, id = id }, scope.Transaction);
                    copiedSchemesIds.Add(model.iApprovalSchemaId);
                }
                return copiedSchemesIds;
            }
        }

        /// <summary>
        /// Returns true only when no ticket approval item references any item of the scheme, which
        /// is the inverse of the grid's LockedForEditing flag.
        /// </summary>
        public static bool CanBeEditedOrDeleted(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                // Id 0, the unsaved placeholder, returns false without querying.
                if(id == 0)
                {
                    return false;
                }
                return scope.Connection.ExecuteScalar<bool>(@"
                    select case when exists(select TOP 1 0 result from tHdTicket t
                    join tHdTicketApproval ta on t.ApprovalId=ta.iHdTicketApprovalId
                    join tHdTicketApprovalItem ai on ta.iHdTicketApprovalId=ai.liHdTicketApprovalItemHdTicketApprovalId
                    join tApprovalSchemaItem si on ai.liHdTicketApprovalItemApprovalSchemaItemId=si.iApprovalSchemaItemId
                    where si.liApprovalSchemaItemApprovalSchemaId = @id) then 0 else 1 end", new { id = id }, scope.Transaction);
            }
        }
    }

    /// <summary>
    /// Pairs the items grid with the scheme id and name it belongs to.
    /// </summary>
    public class ApprovalItemsModel
    {
        public ApprovalItemsGrid Grid { get; set; }
        public int ApprovalSchemeId { get; set; }
        public string Name { get; set; }

        public ApprovalItemsModel(int id, string name)
        {

            Grid = new ApprovalItemsGrid(id);
            ApprovalSchemeId = id;
            Name = name;
        }

        /// <summary>
        /// The dictionary constructor of ApprovalItemsGrid does not load state, so this constructor
        /// calls LoadState itself. ApprovalSchemeId and Name are left at their defaults.
        /// </summary>
        public ApprovalItemsModel(Dictionary<string, string> additionalData)
        {
            Grid = new ApprovalItemsGrid(additionalData);
            Grid.LoadState();
        }
    }
}
