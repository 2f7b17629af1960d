/*
 * Lists property definitions, the rows of tblKind, with their icon, name, order, data type and
 * system flag, plus a count of property rows on template nodes for each kind. The constructor
 * declares columns and loads saved state. InitialSelect and select callbacks both build a
 * PropertyDefinitionsSelectResponse whose FormatQuery supplies a fixed query with no parameters.
 * CustomViewParameters turns each row's hidden IconId into an icon URL for the Icon cell. The
 * dictionary constructor ignores its data, so every instance is set up the same way.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.PropertyDefinitions
{
    [AccessAuthorize(
        Roles = "Administrator, AssetAdministrator, SettingsManager")]
    public class PropertyDefinitionsGrid : WebGrid
    {
        public const string PROFILE_NAME = "Admin\\PropertyDefinitionsGrid";

        #region .. Constructor ..

        public PropertyDefinitionsGrid()
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// additionalData is unused: a callback rebuilds the grid exactly as the parameterless
        /// constructor does.
        /// </summary>
        public PropertyDefinitionsGrid(Dictionary<string, string> additionalData)
            : this()
        {
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        #endregion

        #region .. Column Ids ..

        /// <summary>
        /// Member names match the column aliases in FormatQuery, such as KindId and IconId, and
        /// AddDataColumn takes them through ToString, so a rename must also change the alias.
        /// </summary>
        public enum ColumnIds
        {
            cCheckBoxSelect,
            Icon,
            Property,
            Order,
            IsSystem,
            DataType,
            NumberOfObjectsKinds,
            KindId,
            KindDataTypeId,
            IconId
        }

        #endregion

        #region .. Methods ..

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_PropertyDefinitions_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            PropertyDefinitionsSelectResponse resp = new PropertyDefinitionsSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PropertyDefinitionsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(
                    CallbackModel model,
                    ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
                return null;

            // Only select is handled; any other callback name returns null, as a null model does.
            if (model.callback == "select")
            {
                resp = new PropertyDefinitionsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter
                                                                    | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter
                                                                    | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn<ColumnIds>(Localization.Icon, ColumnIds.Icon, SqlDbType.NVarChar,
                "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Property, ColumnIds.Property, SqlDbType.NVarChar,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.Order2, ColumnIds.Order, SqlDbType.Int,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.System, ColumnIds.IsSystem, SqlDbType.Bit,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.DataType, ColumnIds.DataType, SqlDbType.NVarChar,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDbColumn<ColumnIds>(Localization.NumberOfObjectsKinds, ColumnIds.NumberOfObjectsKinds, SqlDbType.Int,
                null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // KindId, KindDataTypeId and IconId are hidden row data; CustomViewParameters reads
            // IconId to build the Icon cell URL.
            AddDataColumn(ColumnIds.KindId.ToString(), true);
            AddDataColumn(ColumnIds.KindDataTypeId.ToString(), false);
            AddDataColumn(ColumnIds.IconId.ToString(), false);
            // The page's commands (Remove) read whether the selected property is a system one.
            AddDataColumn(ColumnIds.IsSystem.ToString());
        }

        public override Dictionary<string, object> CustomViewParameters(
            string dbColumn, 
            IDictionary<string, object> rowData,
            ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);

            switch (dbColumn)
            {
                case "Icon":
                    Dictionary<string, object> iconParameters = new Dictionary<string, object>();
                    // The left join yields null when a kind has no icon, so the pattern match
                    // fails and the cell gets an empty dictionary with no iconPath.
                    if (rowData[ColumnIds.IconId.ToString()] is int iconId)
                        iconParameters.Add("iconPath", urlHelper.DefaultAction("Icon", "Object", new { id = iconId, v = CacheParams.ObjectIcons.Value, cache = true }));
                    return iconParameters;
                default:
                    return base.CustomViewParameters(dbColumn, rowData, ctx);
            }
        }

        public override string DefaultSortExpression()
        {
            // Brackets quote the Property alias from the query.
            return "[Property] ASC";
        }

        #endregion

        #region .. Inner classes ..

        public class PropertyDefinitionsSelectResponse : SelectCallbackResponse
        {
            public PropertyDefinitionsSelectResponse(PropertyDefinitionsGrid grid, ControllerContext ctx)
                    : base(grid, ctx)
            {
            }

            public PropertyDefinitionsSelectResponse(CallbackModel model, PropertyDefinitionsGrid grid, ControllerContext ctx)
                    : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // The inner join to KindDataType drops kinds without a matching data type, while
                // the left join to tblIcon keeps kinds with no icon and leaves IconId and Icon
                // null. IsSystem is 1 exactly when intKindCode is set, and Order is bracketed
                // because ORDER is a reserved word. The subquery counts only properties on
                // template nodes; for example, 3 such rows on template nodes and 10 on other nodes
                // give 3.
                _query = @"
SELECT 
	intKindId as KindId, 
	txtName as Property, 
	DataTypeName as DataType, 
	intOrder as [Order], 
	lintIconId as IconId, 
	I.txtDesc as Icon, 
	K.KindDataTypeId, 
	IsSystem = cast((case when intKindCode is not null then 1 else 0 end) as bit),
	(
		select count(P.intPropertyId)
			from tblProperty P
			join tblNode N on P.lintNodeId = N.intNodeId
			where 
				P.lintKindId = K.intKindId and
                N.IsTemplate = 1				
	)  as NumberOfObjectsKinds
	FROM tblKind K
		JOIN KindDataType KDT ON KDT.KindDataTypeId=K.KindDataTypeId
		LEFT JOIN tblIcon I on K.lintIconId = I.intIconId";
            }
        }

        #endregion
    }
}
