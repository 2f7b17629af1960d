/*
 * Lists the asset nodes linked to one node (`NodeId`) as a grid. One set is the assets beneath
 * that node in the tree, flagged `Entrusted = 1`. The other is the active assets elsewhere whose
 * property values point at the node, flagged `Entrusted = 0`. `InitialSelect` stores `nodeId` and
 * `checkRights` as strings in the response, and the dictionary constructor reads the same keys
 * back to rebuild the grid for later callbacks. Every select goes through `MyAssetSelectResponse`.
 * It builds the SQL from the grid's `NodeId` and `CheckRights` and the current person.
 * `CheckRights` decides whether rows must pass a per-person read-rights join.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class MyAssetGrid : WebGrid
    {
        public int NodeId;
        /// <summary>
        /// When true, the query joins per-person read rights and uses the kind-code-145 rule for
        /// the second row set; when false, any property value pointing at the node counts.
        /// </summary>
        public bool CheckRights;
        public const string PROFILE_NAME = "WebApp\\MyEntrustedAsset";
        /// <summary>
        /// Prefix for node-property columns, which are named prefix plus kind id, e.g. "K_42";
        /// `CustomViewParameters` parses the id back out of that name.
        /// </summary>
        protected const string COLUMN_PREFIX = "K_";

        public enum ColumnIds
        {
            /// <summary>
            /// nazov
            /// </summary>
            Name,
            /// <summary>
            /// triede
            /// </summary>
            ClassName,
            /// <summary>
            /// inventarne cislo
            /// </summary>
            AssetNumber,
            /// <summary>
            /// seriove cislo
            /// </summary>
            SerialNumber,
            /// <summary>
            /// evidencne cislo
            /// </summary>
            EvidentaryNumber,
            /// <summary>
            /// Je to powrerenny, alebo zodpovedny majetok ok. login uzivatela
            /// </summary>
            Entrusted,
            /// <summary>
            /// cesta v OT
            /// </summary>
            Path
        }

        #region constructors
        /// <summary>
        /// Rebuilds the grid from the string pairs written in `InitialSelect`. A missing key throws
        /// `KeyNotFoundException`, and a non-numeric or non-boolean value throws `FormatException`.
        /// </summary>
        public MyAssetGrid(System.Collections.Generic.Dictionary<string, string> additionalData)
            : this(int.Parse(additionalData["nodeId"]), bool.Parse(additionalData["checkRights"]))
        {
        }

        public MyAssetGrid(int nodeId, bool checkRights) : base(PROFILE_NAME)
        {
            this.NodeId = nodeId;
            // Columns are declared here, before `CheckRights` is assigned; `DeclareColumns` as
            // shown does not read `CheckRights`.
            this.DeclareColumns();
            this.CheckRights = checkRights;
        }
        #endregion

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // Default grid state comes from a localized resource string rather than a stored
            // profile.
            LoadState(GetStateString(Mimerex.ServiceDesk.ServiceDeskWebApp.Resources.Localization.MyEntrustedAssetGrid_DefaultState), default(string));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var response = new MyAssetSelectResponse(this, ctx);
            // The query runs before the parameters are added, so these two entries only affect
            // what the client sends back for later callbacks.
            response.Execute();
            response.AdditionalParameters["nodeId"] = this.NodeId.ToString();
            response.AdditionalParameters["checkRights"] = this.CheckRights.ToString();
            return response;
        }

        /// <summary>
        /// Builds a select response bound to the callback model, so the same SQL builder serves
        /// both callback paths.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new MyAssetSelectResponse(model, this, ctx);
        }

        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            // A null model, or any callback name other than "select", yields a null response.
            if (model == null)
                return null;
            switch (model.callback)
            {
                case "select":
                    resp = new MyAssetSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                    break;
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);

            // The class column gets its text plus an icon URL; the icon URL is added only when the
            // class name is non-null. The icon id is cast to nullable int, so a null `IconId` is
            // passed through rather than throwing. The version value `v` comes from
            // `CacheParams.ObjectIcons`.
            if (dbColumn == "ClassName")
            {
                var retval = new Dictionary<string, object>();
                retval.Add("text", rowData["ClassName"]);
                if (rowData["ClassName"] != null)
                {
                    retval.Add("iconPath",url.DefaultAction("Icon", "Object", new { id = (int?)rowData["IconId"], v = CacheParams.ObjectIcons.Value }));
                }
                retval.Add("isGrayedOut", false);
                return retval;
            }
            else if (dbColumn.StartsWith(COLUMN_PREFIX) && Kind.GetById(int.Parse(dbColumn.Substring(dbColumn.IndexOf(COLUMN_PREFIX) + COLUMN_PREFIX.Length))).KindDataTypeId == (int)KindDataType.DataTypeId.Date)
            {
                return new Dictionary<string, object>() {
                    { "value", rowData[dbColumn]},
                    { "formatWithoutTime", null}
                };
            }
            // All other columns, and non-date property columns, use the base formatting.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        #region Columns

        public override void DeclareColumns()
        {
            // The class cell uses a custom view that shows only the icon and name; all seven
            // visible columns are sortable and left-aligned.
            this.AddDbColumn<ColumnIds>(Localization.Kind, ColumnIds.ClassName, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft); //iba ikona a nazov
            this.AddDbColumn<ColumnIds>(Localization.AssetName, ColumnIds.Name, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.NodePath2, ColumnIds.Path, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.EntrustedForUse, ColumnIds.Entrusted, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.AssetNumber, ColumnIds.AssetNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.SerialNumber, ColumnIds.SerialNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            this.AddDbColumn<ColumnIds>(Localization.EvidentaryNumber, ColumnIds.EvidentaryNumber, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // These are hidden data columns. `IconId` must stay here because
            // `CustomViewParameters` reads `rowData["IconId"]` for the class cell.
            this.AddDataColumn("NodeId", false);
            this.AddDataColumn("IconId", false);
           
            // Adds the node-property columns under `COLUMN_PREFIX`; `AddNodePropertiesToQuery` in
            // `FormatQuery` must use the same prefix so the column names match.
            AddNodesProperties(COLUMN_PREFIX, true);
        }
        #endregion

        public override string DefaultSortExpression()
        {
            // Sorts by class first, then by name within each class.
            return "ClassName, Name ASC";
        }

        #region callbacks
        public class MyAssetSelectResponse : SelectCallbackResponse
        {
            public MyAssetSelectResponse(MyAssetGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public MyAssetSelectResponse(CallbackModel model, MyAssetGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            #region FormatQuery
            protected override void FormatQuery()
            {
                _query = @"
                        --entrusted asset
                        SELECT 
                            n.intNodeId NodeId,
                            n.txtName Name,
                            cl.LocalizedText ClassName,
                            n.txtPath Path,
                            n.lintIconId IconId,
                            cast(1 as bit)  Entrusted,
                            isnull(A.SerialNumber,'') SerialNumber,
                            isnull(A.InventoryNumber,'') AssetNumber,
                            isnull(A.EvidentiaryNumber,'') EvidentaryNumber
                        FROM tblNode n
                        INNER JOIN vPropertyKind_Asset A ON n.intNodeId = A.intNodeId
                        INNER JOIN vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
                        " + (((MyAssetGrid)_grid).CheckRights ? "INNER JOIN vPersonNodeRight_Read rr on rr.liNodeId = n.intNodeId and rr.liPersonId = @personId" : "") + @"
                        WHERE exists(select 1 from tblNodeParent np where np.lintParentNodeId = @nodeId and np.lintNodeId = n.intNodeId)
                            AND n.intNodeId NOT IN(SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue IS NOT NULL AND NodeIdValue <> @nodeId)

                        UNION

                        --responsible asset
                        SELECT
                            n.intNodeId NodeId,
                            n.txtName Name,
                            cl.LocalizedText ClassName,
                            n.txtPath Path,
                            n.lintIconId IconId,
                            cast(0 as bit)  Entrusted,
                            isnull(A.SerialNumber,'') SerialNumber,
                            isnull(A.InventoryNumber,'') AssetNumber,
                            isnull(A.EvidentiaryNumber,'') EvidentaryNumber
                        FROM tblNode n
                        INNER JOIN vPropertyKind_Asset A ON n.intNodeId = A.intNodeId
                        INNER JOIN vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
                        " + (((MyAssetGrid)_grid).CheckRights ? "INNER JOIN vPersonNodeRight_Read rr on rr.liNodeId = n.intNodeId and rr.liPersonId = @personId" : "");
                // With rights checking, only kind-code-145 references count. A row is kept when
                // the read-rights join matched or when @nodeId is the current user's own node.
                if(((MyAssetGrid)_grid).CheckRights)
                {
                    _query += @"
                        WHERE n.IsActive = 1 and n.intNodeId IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue = @nodeId)
                            AND n.intNodeId NOT IN (SELECT lintNodeId FROM tblNodeParent WHERE lintParentNodeId = @nodeId)
                            AND (rr.liNodeId is not null OR @nodeId = @userNodeId)";
                }
                else
                {
                    // Without rights checking, any property value equal to @nodeId counts. A
                    // person with no AM role gets second-branch rows only when @nodeId is their
                    // own user node.
                    bool hasAnyAMRole = PersonPrincipal.CurrentPerson.HaveAnyAMRole();
                    _query += @"
                        WHERE n.IsActive = 1 and n.intNodeId IN (SELECT lintNodeId FROM tblProperty WHERE NodeIdValue = @nodeId)
                            AND n.intNodeId NOT IN (SELECT lintNodeId FROM tblNodeParent WHERE lintParentNodeId = @nodeId)
                            " + (hasAnyAMRole ? "" : " AND @nodeId = @userNodeId ");
                }

                // Parameters are added for every query shape; `personId` is referenced in the SQL
                // only when `CheckRights` adds the rights join.
                _whereParameters.Add("nodeId", ((MyAssetGrid)_grid).NodeId, DbType.Int32);
                _whereParameters.Add("userNodeId", PersonPrincipal.Current.UserNodeId, DbType.Int32);

                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);  
                // The class names in both branches are localized through this locale id in the
                // `vClassLoc` join.
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);  

                // Appends the prefixed property columns declared by `AddNodesProperties` to the
                // finished query.
                AddNodePropertiesToQuery(COLUMN_PREFIX);
            }

            #endregion FormatQuery
        }
        #endregion

    }
}
