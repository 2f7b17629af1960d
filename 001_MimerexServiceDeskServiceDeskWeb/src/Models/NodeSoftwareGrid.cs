/*
 * Shows the software recorded for one node in a grid with two modes: basic lists installed
 * products, and extended also reconciles installations against licenses and software profiles and
 * flags problems. The mode picks the saved grid profile passed to the base class, the columns, the
 * default sort and the SQL text, so it must be set before DeclareColumns runs. The nested select
 * response builds its query from the owning grid's mode and node id. CustomViewParameters turns
 * hidden data columns into icon parameters for the product and error cells. Callbacks reach the
 * grid through HandleCallbackAsync, where only "select" produces a response.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.NodeSoftwareModel;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NodeSoftwareGrid : WebGrid
    {
        public int NodeId;
        /// <summary>
        /// Chooses the query, columns, profile and sort; DeclareColumns reads it, so both
        /// constructors assign it before that call.
        /// </summary>
        public SoftwareGridModes GridMode;

        /// <summary>
        /// Rebuilds the grid from string callback data. "nodeId" and "gridMode" are required keys,
        /// the mode must be a SoftwareGridModes name and the id an integer, or the indexer or parse
        /// throws. The mode is parsed once for the base profile name and again for the field,
        /// because the base call runs before the body.
        /// </summary>
        public NodeSoftwareGrid(Dictionary<string, string> additionalData) : base(GetGridProfileByMode((SoftwareGridModes)Enum.Parse(typeof(SoftwareGridModes), additionalData["gridMode"])))
        {
            NodeId = int.Parse(additionalData["nodeId"]);
            GridMode = (SoftwareGridModes)Enum.Parse(typeof(SoftwareGridModes), additionalData["gridMode"]);
            ProfileType = GridProfileType.AM;
            QueryAll = true;

            // Must follow the GridMode assignment, since the extended columns depend on it.
            DeclareColumns();
        }

        /// <summary>
        /// Unlike the dictionary constructor, this one also sets NoNextLoad.
        /// </summary>
        public NodeSoftwareGrid(int nodeId, SoftwareGridModes gridMode) : base(GetGridProfileByMode(gridMode))
        {
            NodeId = nodeId;
            GridMode = gridMode;
            ProfileType = GridProfileType.AM;
            QueryAll = true;
            NoNextLoad = true;

            DeclareColumns();
        }

        public class NodeSoftwareGridSelectResponse : SelectCallbackResponse
        {
            public NodeSoftwareGridSelectResponse(NodeSoftwareGrid grid, ControllerContext ctx) : base(grid, ctx) { }
            public NodeSoftwareGridSelectResponse(CallbackModel model, NodeSoftwareGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                _query = GetQueryByMode(((NodeSoftwareGrid)_grid).GridMode);
                _whereParameters.Add("nodeId", ((NodeSoftwareGrid)_grid).NodeId, DbType.Int32);
            }

            /// <summary>
            /// An unknown mode yields an empty query string.
            /// </summary>
            private string GetQueryByMode(SoftwareGridModes gridMode)
            {
                switch (gridMode)
                {
                    // One row per product installed on the node. RecordKind is the fixed kind with
                    // id 1, and bolOS is true only for category 1, the same value as
                    // ProductCategory.pcOS.
                    case SoftwareGridModes.basic:
                        return @"
SELECT 	
	P.txtProductName,
	VPT.txtProductType,
	(SELECT Kind FROM SwItemKind WHERE id=1) RecordKind,
	P.bolValid,
	P.lintProductCategoryId,
    case when P.lintProductCategoryId = 1 then cast(1 as bit)
		else cast(0 as bit)
	    end bolOS
FROM vSwInst_ProductComputer AS I
	JOIN vProduct AS P ON P.intProductId=I.lintProductId
	JOIN vProductType AS VPT ON VPT.intProductTypeId=P.lintProductTypeId
WHERE I.lintComputerNodeId = @nodeId";
                    // In extended mode, aux is a union of four row sets with the same nine
                    // columns. These are installed products with their covering user or computer
                    // license, and valid computer licenses with no matching installation (status 2
                    // for license types 4 and 5, else 4). They also include user licenses with no
                    // install on any of the user's computers (status 4), and profile-required
                    // products missing from nodes that do not allow all software (profile status
                    // 4). The last three set category 3, 3 and 4, which GetProductIcon maps to
                    // license and profile icons.
                    case SoftwareGridModes.extended:
                        // Rows are kept only for active computer-class nodes. The inner join on
                        // property NonClasProdStateWarn means nothing is returned unless that
                        // property row exists, and its value decides which product states count as
                        // errors. bError is 1 on the first matching rule. sErrorMsg concatenates
                        // the license and profile dictionary messages, each followed by a space,
                        // then string 49 with $1 replaced by the product state name. A null
                        // profile status is treated as 3 when building bError and the profile
                        // status text.
                        return @"
select 
	case 
		when aux.LicStatusId in (3,4) then 1
		when isnull(aux.ProfStatusId,3) in (3,4) and isnull(aux.lintProductCategoryId,0)!=3 then 1
		when prop.bPropertyValue=1 and ip.ProductStateId in (1,5,6) then 1
		when prop.bPropertyValue is null and ip.ProductStateId in (5,6) then 1
		else 0
	end bError,
	case 
		when ih.lintProductId IS NOT NULL AND ih.lintProductId=lh.intLicHistId then (SELECT Kind FROM SwItemKind WHERE id=1)
		when ISNULL(ProfStatusId, 0) = 4 then (SELECT Kind FROM SwItemKind WHERE id=4)
		when lh.lintProductId != ip.intProductId  then (SELECT Kind FROM SwItemKind WHERE id=1)
		when ih.lintProductId != ip.intProductId  then (SELECT Kind FROM SwItemKind WHERE id=3)
		when aux.InstHistId IS NULL then (SELECT Kind FROM SwItemKind WHERE id=3)
		else (SELECT Kind FROM SwItemKind WHERE id=1)
	end RecordKind,
	ip.FullName txtProductName,
	pt.txtText txtProductType,
	ls.txtText sLicenseStatus,
	case when aux.ProfStatusId=4 then (select txtText from tblDict where liSwPresenceId=4) else pres.sSwPresence end sProfileStatus,
	(select isnull(d1.txtText+' ','')+isnull(d2.txtText+' ','')+ 
		case when prop.bPropertyValue=1 and ip.ProductStateId in (1,5,6) then replace(ts.mString,'$1',(select ProductState from ProductState where id = ip.ProductStateId))
			else case when ip.ProductStateId in (5,6) then replace(ts.mString,'$1',(select ProductState from ProductState where id = ip.ProductStateId)) 
			else '' end end
	from (select
			case 
				when aux.LicStatusId=3 then 1 
				when aux.LicStatusId=4 then 2
				else null 
			end iLicMsgId,
			case
				when aux.ProfStatusId=4 then 3 
				when aux.ProfStatusId is null and isnull(aux.lintProductCategoryId,0) != 3 then 2 
				when aux.ProfStatusId=3 then 1
			end iProfMsgId
			) t
		left join tblDict d1 ON t.iLicMsgId=d1.iLicErrMsgId
		left join tblDict d2 ON t.iProfMsgId=d2.iSwProfErrMsgId
		left join tString ts ON ts.iStringId = 49
	) sErrorMsg,
	ip.bolValid,
	aux.lintProductCategoryId,
	case 
		when ip.lintProductCategoryId = 1 then cast(1 as bit)
		else cast(0 as bit)
	end bolOS
from (
		--instalace a vykryti licenci na PC nebo USR
		select 
			ih.lintProductId InstProductId, 
			lpc.LicProductId,
			n.intNodeId ComputerId,
			case 
				when lpc.ProductId is not null then 2
				when it.lintProductId is not null then 5
				when lt.lintProductId is not null then 6
				when ip.lintProductTypeId in (1,3,4) then 3
				else 1
			end LicStatusId,
			case 
				when n.bSwAllAllowed=1 then 1
				else pn.liSwPresenceId
			end ProfStatusId,
			ih.intInstHistId InstHistId,
			lpc.intLicHistItemId,
			ip.lintProductCategoryId,
			cast(case 
				when lt.NodeId is not null then lt.txtDesc
				when it.lintComputerNodeId is not null then it.txtDesc
				else lpc.txtMemo
			end as nvarchar(255)) LicNote
		from tblNode n
			join vSwInst_ProductComputer ih on ih.lintComputerNodeId=n.intNodeId
			join tblProduct ip on ip.intProductId=ih.lintProductId
			left join (
				-- USR
				select 
					l.ProductId,
					l.LicProductId, 
					l.ComputerId, 
					lhi.intLicHistItemId,
					lhi.txtMemo
				from vSwLic_UserComputer l
					join tblLicHistItem lhi on lhi.NodeId=l.UserId and lhi.lintLicHistId=l.LicHistId
				union all
				--PC
				select
					lpc.ProductId,
					lh.lintProductId,
					lhi.NodeId, 
					lhi.intLicHistItemId,
					lhi.txtMemo
				from tblLicHist lh
					join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId
					join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId                    
                    left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
				where lh.IsValid=1
					and lh.LicKindId!=2
				    and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
			) lpc on lpc.ComputerId=ih.lintComputerNodeId and lpc.ProductId=ih.lintProductId
			left join vInstTrial it on it.lintProductId=ih.lintProductId and it.lintComputerNodeId=ih.lintComputerNodeId
			left join vLicTrans lt on lt.NodeId=ih.lintComputerNodeId and lt.lintProductId=ih.lintProductId
			left join vSwProfileProduct_Node pn on pn.liNodeId=ih.lintComputerNodeId and pn.liProductId=ih.lintProductId

		union all

		--zbytecne pridelene licence na PC
		select
			lh.lintProductId,
			lh.lintProductId,
			lhi.NodeId,
			case when lh.LicTypeId in (4,5) then 2 else 4 end LicStatusId,
			null,
			null,
			lhi.intLicHistItemId,
			3 lintProductCategoryId,
			cast(lh.txtMemo as nvarchar(255))
		from tblLicHist lh            
			join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId and lhi.NodeId is not null
			join LicProductCoverage lpc on lpc.LicHistId=lh.intLicHistId            
            left join tblInstHist pih on pih.lintProductId=lpc.ProductPackId and pih.lintComputerNodeId=lhi.NodeId and pih.Uninstalled is null    --instalace baliku
			left join tblInstHist ih on ih.lintProductId=lpc.ProductId and ih.lintComputerNodeId=lhi.NodeId and ih.Uninstalled is null
                and (lpc.ProductPackId is null or lh.CoverPackPartsWithoutPackageInstalled=1 or pih.intInstHistId is not null)
		where lh.IsValid=1
			and lh.LicKindId!=2
		group by lhi.NodeId, lh.intLicHistId,lh.lintProductId,lhi.intLicHistItemId,lh.LicTypeId,lh.txtMemo
		having count(ih.intInstHistId)=0

		union all

		--zbytecne na USR
		select 
			lh.lintProductId, 
			lh.lintProductId, 
			luc.ComputerId,
			4 LicStatusId,
			null,
			null,
			lhi.intLicHistItemId,
			3,
			cast(lhi.txtMemo as nvarchar(255))
		from tblLicHist lh 
			join tblLicHistItem lhi on lhi.lintLicHistId=lh.intLicHistId
            left join (
				select luc.LicHistId, luc.UserId 
				from vSwLic_UserComputer luc
					left join (
						select luc.LicHistId, luc.UserId 
						from vSwLic_UserComputer luc
							join vSwInst_ProductComputer ipc on ipc.lintComputerNodeId=luc.ComputerId and ipc.lintProductId=luc.ProductId
						group by luc.LicHistId, luc.UserId
					) usl on usl.LicHistId=luc.LicHistId and usl.UserId=luc.UserId
				where usl.LicHistId is null
				group by luc.LicHistId, luc.UserId
			) wlic on wlic.UserId=lhi.NodeId and wlic.LicHistId=lh.intLicHistId
			left join vSwLic_UserComputer luc on luc.UserId=lhi.NodeId and luc.ProductId=lh.lintProductId
		where lh.IsValid = 1
			and lh.LicKindId=2
			and lh.LicTypeId!=5
			and wlic.LicHistId is not null
			
		union all
		
		-- povinny v profilu, chybi
		select 
			pn.liProductId,
			null,
			n.intNodeId,
			null,
			4,
			null,
			null,
			4,
			null
		from tblNode n 
			join vSwProfileProduct_Node pn on pn.liNodeId=n.intNodeId
			left join tblInstHist ih on ih.lintComputerNodeId=n.intNodeId and ih.lintProductId=pn.liProductId and ih.Uninstalled is null
		where n.bSwAllAllowed=0
			and ih.lintProductId is null
			and pn.liSwPresenceId=2
	) aux
	join (select intNodeId from vNodeClass where lintClassId IN (SELECT intClassId FROM tblClass WHERE bComputer = 1) and IsActive = 1) pc on pc.intNodeId=aux.ComputerId
	join tProperty prop on prop.sProperty='NonClasProdStateWarn'
	left join tblInstHist ih on ih.intInstHistId=aux.InstHistId
	left join tblProduct ip on ip.intProductId=aux.InstProductId
	left join tblDict pt on pt.lintProductTypeId=ip.lintProductTypeId
	left join tblDict ls on ls.iLicenseStatusId=aux.LicStatusId
	left join tblLicHistItem lhi on lhi.intLicHistItemId=aux.intLicHistItemId
	left join tblLicHist lh on lh.intLicHistId=lhi.lintLicHistId
	left join tSwPresence pres on pres.iSwPresenceId=isnull(aux.ProfStatusId,3) and isnull(aux.lintProductCategoryId,0)!=3
where aux.ComputerId=@nodeId";
                    // Any other mode gets an empty query.
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// Category ids as stored in lintProductCategoryId; the extended query sets 3 for licenses
        /// without installs and 4 for missing profile-required products.
        /// </summary>
        public enum ProductCategory
        {
            pcOS = 1,
            pcReg = 2,
            pcLicNotInst = 3,
            pcProfReq = 4,
            pcCALLic = 6
        }

        /// <summary>
        /// The numeric value becomes the image file name, e.g. bfCALLic becomes
        /// ".../NodeSoftwareList/10.png".
        /// </summary>
        public enum ProductIcons
        {
            btNoIcon = 0,
            bfProduct = 1,
            bfProductOS = 2,
            bfProductInvalid = 3,
            bfRegProduct = 4,
            bfLicNotInst = 5,
            bfProfRequired = 6,
            bfLicNotInstInvalid = 7,
            bfProfReqInvalid = 8,
            bfCALLic = 10,
            bfInst = 11,
            bfInstInvalid = 12
        }

        /// <summary>
        /// Loads the mode's localized default state text, converted by GetStateString, into the
        /// grid.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(GetGridDefaultStateByMode(GridMode)));
        }

        /// <summary>
        /// Visible columns come first, then data-only columns that the cell views read through
        /// rowData; extended mode adds error, profile and license status columns.
        /// </summary>
        public override void DeclareColumns()
        {
            AddColumn(Localization.RecordKind, "RecordKind", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/NodeSoftwareProductCell.cshtml",
                    EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddColumn(Localization.coProduct, "txtProductName", SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            AddColumn(Localization.coProductType, "txtProductType", SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);

            if (GridMode == SoftwareGridModes.extended)
            {
                AddColumn(Localization.coErrMsg, "sErrorMsg", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
                AddColumn(Localization.coSwProfileStatus, "sProfileStatus", SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
                AddColumn(Localization.coLicStatus, "sLicenseStatus", SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            }
            AddColumn(Localization.coOs, "bolOS", SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft, false, false);

            // bError exists only in the extended query, and CustomViewParameters reads it only for
            // the sErrorMsg column, which is declared only in this mode.
            if (GridMode == SoftwareGridModes.extended)
            {
                AddDataColumn("sErrorMsg", false);
                AddDataColumn("bError", false);
            }

            // Both queries return these two, and GetProductIcon needs them to pick the RecordKind
            // icon.
            AddDataColumn("bolValid", false);
            AddDataColumn("lintProductCategoryId", false);
        }

        /// <summary>
        /// Basic mode sorts by kind; every other mode sorts by error text descending.
        /// </summary>
        public override string DefaultSortExpression()
        {
            if (GridMode == SoftwareGridModes.basic)
            {
                return "RecordKind";
            }
            return "sErrorMsg DESC";
        }

        /// <summary>
        /// Gives the two custom cell views their parameters, and other columns use the base
        /// behaviour. The UrlHelper resolves the icon path against the current request.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper url = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "sErrorMsg")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();
                // Rows with errors get a red "Important" icon with the message as its text. Other
                // rows get one all-null tuple, so the view still receives a one-item list.
                if (rowData["bError"].ToString() == "1")
                    icons.Add(new Tuple<string, string, string>("Important", "fabric-icon__red", rowData["sErrorMsg"].ToString()));
                else
                    icons.Add(new Tuple<string, string, string>(null, null, null));
                parameters.Add("showText", true);
                parameters.Add("icons", icons);
                return parameters;
            }
            else if (dbColumn == "RecordKind")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                parameters.Add("productString", rowData["RecordKind"].ToString());
                // Example: category 4 with bolValid false gives bfProfReqInvalid, so the path ends
                // in "/8.png".
                parameters.Add("productIcon", url.Content("~/Content/img/NodeSoftwareList/" + (int)GetProductIcon((int?)rowData["lintProductCategoryId"], (bool)rowData["bolValid"]) + ".png"));
                return parameters;
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Category 2 ignores validity, 3 and 6 share the license icons, and 4 uses the profile
        /// icons. Null or any other id, including 1, falls through to the installed-product icons.
        /// </summary>
        private ProductIcons GetProductIcon(int? productCategoryId, bool isValid)
        {
            if (productCategoryId.HasValue)
            {
                switch (productCategoryId.Value)
                {
                    case (int)ProductCategory.pcReg:
                        return ProductIcons.bfRegProduct;
                    case (int)ProductCategory.pcLicNotInst:
                    case (int)ProductCategory.pcCALLic:
                        return isValid ? ProductIcons.bfCALLic : ProductIcons.bfLicNotInstInvalid;
                    case (int)ProductCategory.pcProfReq:
                        return isValid ? ProductIcons.bfProfRequired : ProductIcons.bfProfReqInvalid;
                    default:
                        break;
                }
            }
            return isValid ? ProductIcons.bfInst : ProductIcons.bfInstInvalid;
        }

        /// <summary>
        /// Saved profile name passed to the base constructor; an unknown mode gives "".
        /// </summary>
        private static string GetGridProfileByMode(SoftwareGridModes gridMode)
        {
            switch (gridMode)
            {
                case SoftwareGridModes.basic:
                    return "Console\\CSwInstView.State.Basic";
                case SoftwareGridModes.extended:
                    return "Console\\CSwInstView.State.Ext";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Localized default state text per mode, or "" for unknown modes.
        /// </summary>
        private static string GetGridDefaultStateByMode(SoftwareGridModes gridMode)
        {
            switch (gridMode)
            {
                case SoftwareGridModes.basic:
                    return Localization.NodeSoftwareModel_SoftwareGridModes_Basic;
                case SoftwareGridModes.extended:
                    return Localization.NodeSoftwareModel_SoftwareGridModes_Extended;
                default:
                    return "";
            }
        }

        /// <summary>
        /// Runs the first select synchronously and attaches nodeId and gridMode as strings under
        /// the same keys the dictionary constructor reads. GridMode.ToString gives the enum name
        /// that Enum.Parse accepts.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            NodeSoftwareGridSelectResponse resp = new NodeSoftwareGridSelectResponse(this, ctx)
            {
                AdditionalParameters =
                {
                    ["nodeId"] = NodeId.ToString(),
                    ["gridMode"] = GridMode.ToString()
                }
            };
            resp.Execute();
            return resp;
        }

        /// <summary>
        /// Builds a select response for the given callback without executing it.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new NodeSoftwareGridSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Returns null for a null model or for any callback other than "select"; a select response
        /// is executed before it is returned.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
                return null;

            if (model.callback == "select")
            {
                resp = new NodeSoftwareGridSelectResponse(model, this, ctx);
                await ((NodeSoftwareGridSelectResponse)resp).ExecuteAsync();
            }

            return resp;
        }
    }
}
