/*
 * Shows a multi-select grid of either user or computer objects from the node tables, optionally
 * leaving out nodes already recorded for one license. Purpose picks the profile name, the columns,
 * the default layout and which of two SQL queries ObjectsSeletionsSelectResponse builds.
 * ExcludeLicenseId adds a NOT IN filter and its @licenseId parameter. InitialSelect puts both
 * values into AdditionalParameters under "purpose" and "excludeLicenseId", the keys the dictionary
 * constructor parses, so callbacks rebuild an equal grid. When node rights are in use and the
 * current person is not an admin, the query is limited to nodes that person can read.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Groups
{
    public class ObjectsSelectionGrid : WebGrid
    {
        /// <summary>
        /// This is only a prefix, because the constructor appends the purpose name. For example,
        /// Users gives "ObjectSelectionGrid_Users", so each purpose keeps its own profile.
        /// </summary>
        public new const string PROFILE_NAME = "ObjectSelectionGrid_";

        public ObjectsSelectionTablePurpose Purpose { get; set; }
        /// <summary>
        /// When set, nodes recorded in tblLicHistItem under this license id are left out of the
        /// results.
        /// </summary>
        public int? ExcludeLicenseId { get; set; }

        /// <summary>
        /// additionalData must hold "purpose" as an integer, which is cast to the enum without a
        /// range check; a missing key or non-numeric text throws. "excludeLicenseId" is optional
        /// and is ignored when it is absent or not an int. The chained constructor has already
        /// declared columns and loaded state before this body sets the exclusion, and that setup
        /// does not read it.
        /// </summary>
        public ObjectsSelectionGrid(Dictionary<string, string> additionalData) : this((ObjectsSelectionTablePurpose)int.Parse(additionalData["purpose"].ToString()))
        {
            if (additionalData.ContainsKey("excludeLicenseId") && int.TryParse(additionalData["excludeLicenseId"].ToString(), out int sLicenseId))
            {
                this.ExcludeLicenseId = sLicenseId;
            }
        }

        public ObjectsSelectionGrid(ObjectsSelectionTablePurpose purpose, int? excludeLicenseId = null) : base(PROFILE_NAME + purpose.ToString())
        {
            // Purpose is assigned before DeclareColumns because the column list branches on it.
            Purpose = purpose;
            if (excludeLicenseId.HasValue)
            {
                ExcludeLicenseId = excludeLicenseId;
            }
            DeclareColumns();
            LoadState();
            Mode = SelectMode.Multi;
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override void LoadDefaultState()
        {
            // Only Computers and Users have a default layout; for any other purpose, nothing is
            // loaded here.
            if (Purpose == ObjectsSelectionTablePurpose.Computers)
                LoadState(Models.Grid.WebGrid.GetStateString(Localization.ObjectsSelectionGrid_Computers_StateString), null);
            if (Purpose == ObjectsSelectionTablePurpose.Users)
                LoadState(Models.Grid.WebGrid.GetStateString(Localization.ObjectsSelectionGrid_Users_StateString), null);
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse resp = new ObjectsSeletionsSelectResponse(this, ctx);
            // excludeLicenseId is sent only when set, matching the optional parse in the
            // dictionary constructor.
            resp.AdditionalParameters["purpose"] = ((int)Purpose).ToString();
            if (ExcludeLicenseId.HasValue)
            {
                resp.AdditionalParameters["excludeLicenseId"] = ExcludeLicenseId.Value.ToString();
            }
            resp.Execute();

            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ObjectsSeletionsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            // A null model, or a callback other than "select", yields null.
            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new ObjectsSeletionsSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var urlHelper = new UrlHelper(ctx.RequestContext);

            if (dbColumn == ColumnIds.Kind.ToString())
            {
                var outData = new Dictionary<string, object>();
                // Kind cells show the class text. An icon URL is added only for a non-empty kind;
                // it points at the Object controller's Icon action, with the row's IconId and the
                // ObjectIcons cache value as the hash.
                var value = rowData[ColumnIds.Kind.ToString()].ToString();
                outData.Add("text", value);
                if (!string.IsNullOrEmpty(value))
                {
                    outData.Add("iconPath", urlHelper.DefaultAction("Icon", "Object", new { id = (int?)rowData["IconId"], hash = CacheParams.ObjectIcons.Value }));
                }
                outData.Add("isGrayedOut", false);
                return outData;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // Computers get kind, parent, asset number and serial number columns plus a hidden
            // core count, while Users get department, position, office, organization and personal
            // number. Both then share name, cost center and path, so any other purpose shows only
            // those three.
            if (Purpose == ObjectsSelectionTablePurpose.Computers)
            {
                AddDbColumn(Localization.Kind, ColumnIds.Kind, SqlDbType.NVarChar, viewName: "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.ParentNodeName, ColumnIds.ParentObject, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.AssetNumber, ColumnIds.InventoryNumber, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.SerialNumber, ColumnIds.SerialNumber, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDataColumn("NumberOfCores");
            }
            if (Purpose == ObjectsSelectionTablePurpose.Users)
            {
                AddDbColumn(Localization.Department, ColumnIds.Department, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.WorkPosition, ColumnIds.WorkPosition, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.Office, ColumnIds.Office, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.Organization, ColumnIds.Organization, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
                AddDbColumn(Localization.PersonalNumber, ColumnIds.PersonalNumber, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            }
            AddDbColumn(Localization.NodeName, ColumnIds.Name, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.CostCenter, ColumnIds.CostCenter, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NodePath2, ColumnIds.Path, SqlDbType.NVarChar, flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

           
            // These data columns carry ObjectId, Path, Name and IconId into each row; IconId feeds
            // the Kind cell's icon.
            AddDataColumn("ObjectId", true);
            AddDataColumn("Path", false);
            AddDataColumn("Name", false);
            AddDataColumn("IconId", false);
            
        }

        public override string DefaultSortExpression()
        {
            // Name is an alias in both queries, so the default sort works for either purpose.
            return "Name ASC";
        }

        /// <summary>
        /// Names must match the aliases in GetUsersQuery and GetComputerQuery, since columns bind
        /// by enum name.
        /// </summary>
        public enum ColumnIds
        {
            Kind,
            Name,
            ParentObject,
            InventoryNumber,
            SerialNumber,
            CostCenter,
            Department,
            WorkPosition,
            Office,
            Organization,
            PersonalNumber,
            Path
        }

        public class ObjectsSeletionsSelectResponse : SelectCallbackResponse
        {
            public ObjectsSeletionsSelectResponse(ObjectsSelectionGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public ObjectsSeletionsSelectResponse(CallbackModel model, ObjectsSelectionGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // Reads the grid's settings each time the query is formatted. A purpose other than
                // Users or Computers leaves _query as FormatQuery found it.
                var purpose = ((ObjectsSelectionGrid)_grid).Purpose;
                var exclId = ((ObjectsSelectionGrid)_grid).ExcludeLicenseId;
                if (purpose == ObjectsSelectionTablePurpose.Users)
                {
                    _query = GetUsersQuery();
                }
                if (purpose == ObjectsSelectionTablePurpose.Computers)
                {
                   _query = GetComputerQuery();
                }

                // The parameter is bound only in the same case in which ExcludeLicenseCondtion
                // emits the clause that uses @licenseId.
                if (exclId.HasValue)
				{
                    this._whereParameters.Add("licenseId", exclId.Value, DbType.Int32);
                }
            }

            string GetUsersQuery()
            {
                // Selects active nodes whose lintClassId is 7, each with optional properties
                // looked up by kind code through left joins, so a missing property gives null
                // instead of dropping the node. The braces interpolate constant integers and yield
                // the same SQL text as the bare 75 in the office join. Rights() and the exclusion
                // clause are spliced in as text.
                return $@"
    select
	    nc.intNodeId ObjectId,
	    nc.txtName Name,
		nc.lintIconId IconId,
	    u.txtValue UserName,
	    cen.txtValue CostCenter,
	    dep.txtValue Department,
	    wp.txtValue WorkPosition,
	    ofc.txtValue Office,
	    comp.txtValue Organization,
	    pn.txtValue PersonalNumber,
	    nc.txtPath Path
    from vNodeClass nc
	    {Rights()}
	    left join tblProperty u on u.lintNodeId=nc.intNodeId and u.lintKindId=(select intKindId from tblKind where intKindCode={5})
	    left join tblProperty wp on wp.lintNodeId=nc.intNodeId and wp.lintKindId=(select intKindId from tblKind where intKindCode={108})
	    left join tblProperty pn on pn.lintNodeId=nc.intNodeId and pn.lintKindId=(select intKindId from tblKind where intKindCode={74})
	    left join tblProperty cen on cen.lintNodeId=nc.intNodeId and cen.lintKindId=(select intKindId from tblKind where intKindCode={57})
	    left join tblProperty dep on dep.lintNodeId=nc.intNodeId and dep.lintKindId=(select intKindId from tblKind where intKindCode={39})
	    left join tblProperty ofc on ofc.lintNodeId=nc.intNodeId and ofc.lintKindId=(select intKindId from tblKind where intKindCode=75)
	    left join tblProperty comp on comp.lintNodeId=nc.intNodeId and comp.lintKindId=(select intKindId from tblKind where intKindCode={112})
    where nc.lintClassId={7} and nc.IsActive = 1 {ExcludeLicenseCondtion(((ObjectsSelectionGrid)_grid).ExcludeLicenseId)}";
            }

            string GetComputerQuery()
            {
                // Selects active computer nodes with their parent node's name and four optional
                // properties, joined the same way. NumberOfCores is fetched for the hidden data
                // column.
                return $@"
    select
	    nc.intNodeId ObjectId,
	    nc.txtName Name,
		nc.txtPath Path,
		nc.lintIconId IconId,
		nc.txtClass Kind,
		NP.txtName ParentObject,
		CEN.txtValue CostCenter,
		INV.txtValue InventoryNumber,
		SER.txtValue SerialNumber,
        COR.txtValue NumberOfCores
    from vNodeClass nc
	    {Rights()}
		left join tblNode NP on NP.intNodeId = nc.lintParentId
	    left join tblProperty CEN on CEN.lintNodeId=nc.intNodeId and CEN.lintKindId=(select intKindId from tblKind where intKindCode={57})
	    left join tblProperty INV on INV.lintNodeId=nc.intNodeId and INV.lintKindId=(select intKindId from tblKind where intKindCode={11})
		left join tblProperty SER on SER.lintNodeId=nc.intNodeId and SER.lintKindId=(select intKindId from tblKind where intKindCode={12})
        left join tblProperty COR on COR.lintNodeId=nc.intNodeId and COR.lintKindId=(select intKindId from tblKind where intKindCode={156})
    where nc.bComputer = 1 and nc.IsActive = 1 {ExcludeLicenseCondtion(((ObjectsSelectionGrid)_grid).ExcludeLicenseId)}";
            }

            string Rights()
            {
                // Admins get a single space and so no extra join, and so does everyone when node
                // rights are off. Otherwise an inner join keeps only the nodes that
                // vPersonNodeRight_Read lists for @personId.
                bool isAdmin = PersonPrincipal.CurrentPerson.IsAMAdmin();
                bool filterRight = tPerson.UsingNodeRights();
                if (isAdmin || !filterRight)
                    return " ";

                return "join vPersonNodeRight_Read nr on nr.liNodeId=nc.intNodeId and nr.liPersonId=@personId";
            }

            string ExcludeLicenseCondtion(int? licenseId)
            {
                // With no license id the condition is empty, leaving the WHERE clause as it is.
                if (!licenseId.HasValue) return "";
                // ISNULL maps null NodeId values to 0, because one null in a NOT IN list makes the
                // test unknown and would filter out every node.
                return " and nc.intNodeId not in (select distinct ISNULL(NodeId, 0) from tblLicHistItem where lintLicHistId = @licenseId)";
            }
        }
    }
}
