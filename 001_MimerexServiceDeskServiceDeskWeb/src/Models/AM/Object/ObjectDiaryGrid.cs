/*
 * Builds the diary grid for one asset-management object by merging many kinds of records into rows
 * that share one column layout, then keeping only the rows whose lintNodeId equals ObjectId.
 * ObjectDiaryGrid declares the visible and hidden columns, sets the default sort and state, and
 * turns raw row values into view data for the class-icon and portrait cells. Its nested
 * ObjectDiarySelectResponse writes the SQL and binds its parameters from the current person's
 * roles, locale and the grid's ObjectId. After the first select, ObjectId is written to
 * AdditionalParameters under the same "ObjectId" key that the dictionary constructor reads.
 */
using Mimerex.API.Common;
using static Mimerex.API.Common.Model.Database.RoleBehavior;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    /// <summary>
    /// Every constructor sets the same flags and profile type, then calls DeclareColumns before
    /// LoadState, so the column set exists by the time any state is loaded.
    /// </summary>
    public class ObjectDiaryGrid : WebGrid
    {
        /// <summary>
        /// All three constructors pass this profile name to the base grid.
        /// </summary>
        public const string PROFILE_NAME = "Console\\CDiaryCtrl.State.Diary";
        /// <summary>
        /// Most member names match the column aliases the diary query returns, such as dteDate,
        /// txtDiaryKind, txtClass, sPerson and RemovedByPerson. If you rename a member or an alias,
        /// change the other to match.
        /// </summary>
        public enum ColumnIds
        {
            Icon,
            dteDate,
            txtDiaryKind,
            txtClass,
            txtNode,
            txtMsg,
            sPerson,
            txtSubject,
            RemovedDate,
            RemovedByPerson,
            hasAttachments,
            /// <summary>
            /// Declared first in DeclareColumns as a permanent checkbox column with no filter,
            /// centred in its cell.
            /// </summary>
            cCheckBoxSelect
        }

        public int ObjectId { get; set; }

        public ObjectDiaryGrid()
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        public ObjectDiaryGrid(int objectId)
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            ObjectId = objectId;
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Rebuilds the grid from callback data. The only key it reads is "ObjectId", the key
        /// InitialSelect writes.
        /// </summary>
        public ObjectDiaryGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            if (additionalData.ContainsKey("ObjectId"))
            {
                // int.Parse throws FormatException for non-numeric text such as "abc" and
                // OverflowException for values outside Int32. Nothing catches either exception
                // here.
                ObjectId = int.Parse(additionalData["ObjectId"]);
            }
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Default state comes from the localized resource string, run through GetStateString and
        /// LoadState.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Asset_ObjectDiaryGrid_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // This constructor takes no CallbackModel, so the response runs against the grid's
            // current state.
            var result = new ObjectDiarySelectResponse(this, ctx);
            // Runs synchronously, before the ObjectId parameter is added to the response.
            result.Execute();
            // The value is stored as decimal text, for example 42 becomes "42", which the
            // dictionary constructor can parse back with int.Parse.
            result.AdditionalParameters["ObjectId"] = ObjectId.ToString();
            return result;
        }

        /// <summary>
        /// Unlike InitialSelect and HandleCallbackAsync, this returns the response without calling
        /// Execute or ExecuteAsync.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ObjectDiarySelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the "select" callback gets a response. A null model, or any other callback name,
        /// returns null.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new ObjectDiarySelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }
            return resp;
        }


        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            // Built from the request context so that the class icon URL is routed for the current
            // request.
            UrlHelper url = new UrlHelper(ctx.RequestContext);
            // The class cell gets its text, an optional icon path and a grey-out flag, which feed
            // the AssetKindCell view declared for txtClass.
            if (dbColumn == "txtClass")
            {
                var extyParams = new Dictionary<string, object>
                {
                    { "text", rowData["txtClass"] },
                };

                // A row whose node has no class keeps its text entry but gets no iconPath key.
                if (rowData["txtClass"] != null)
                {
                    // The icon id comes from the hidden lintIconId data column, so that column
                    // must stay declared in DeclareColumns.
                    extyParams.Add("iconPath", url.DefaultAction("Icon", "Object", new { Id = (int?)rowData["lintIconId"], type = CacheParams.ObjectIcons.Value }));
                }

                // A non-null RemovedDate marks the row as removed. With a null RemovedDate the
                // flag is false.
                extyParams.Add("isGrayedOut", rowData["RemovedDate"] != null);
                return extyParams;
            }

            if (dbColumn == "RemovedByPerson")
            {
                // Reads the hidden RemovedByPersonId and RemovedByPersonPortraitHash columns,
                // which the outer query fills from the join on tPerson P.
                return PortraitModel.GetPortraitCellData(rowData["RemovedByPersonId"], rowData["RemovedByPerson"], rowData["RemovedByPersonPortraitHash"]);
            }

            if (dbColumn == "sPerson")
            {
                // Reads the hidden UserPersonId and UserPortraitHash columns, which the inner
                // query fills from tPerson U through liPersonId.
                return PortraitModel.GetPortraitCellData(rowData["UserPersonId"], rowData["sPerson"], rowData["UserPortraitHash"]);
            }

            // Every other column falls back to the base grid's view parameters.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // The checkbox column carries no sort flag, unlike the database columns below.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // Each database column pairs a localized header with a ColumnIds member, an SQL type
            // and an optional cell view. The two portrait columns use PortraitCell.cshtml and
            // txtClass uses AssetKindCell.cshtml.
            AddDbColumn(Localization.Date, ColumnIds.dteDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RecordKind, ColumnIds.txtDiaryKind, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.NodeKind, ColumnIds.txtClass, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/AssetKindCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Object, ColumnIds.txtNode, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Message, ColumnIds.txtMsg, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.User, ColumnIds.sPerson, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Title, ColumnIds.txtSubject, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Removed, ColumnIds.RemovedDate, SqlDbType.DateTime, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.RemovedBy, ColumnIds.RemovedByPerson, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Attachments, ColumnIds.hasAttachments, SqlDbType.Bit, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // These hidden data columns carry values that CustomViewParameters reads by name, such
            // as lintIconId, RemovedDate and the person ids and portrait hashes. Removing one
            // leaves its lookup without data.
            AddDataColumn("intNoticeId", false);
            AddDataColumn("documentId", false);
            AddDataColumn("hasAttachments", false);
            AddDataColumn("lintIconId", false);
            AddDataColumn("RemovedDate", false);
            AddDataColumn("RemovedByPersonId", false);
            AddDataColumn("RemovedByPersonPortraitHash", false);
            AddDataColumn("UserPersonId", false);
            AddDataColumn("UserPortraitHash", false);
        }

        public override string DefaultSortExpression()
        {
            // Newest entries first. The bracketed name refers to the dteDate alias of the merged
            // query.
            return "[dteDate] DESC";
        }

        /// <summary>
        /// Holds the SQL for the diary. It is built per request from PersonPrincipal, so its text
        /// and parameters depend on who is signed in.
        /// </summary>
        public class ObjectDiarySelectResponse : SelectCallbackResponse
        {
            /// <summary>
            /// Used by InitialSelect, where no CallbackModel exists yet.
            /// </summary>
            public ObjectDiarySelectResponse(ObjectDiaryGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            /// <summary>
            /// Used for callbacks, so that paging, sorting or filtering from the model reach the
            /// base response.
            /// </summary>
            public ObjectDiarySelectResponse(CallbackModel model, ObjectDiaryGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// Fills _query, _whereParameters and _archiveMonths. The SQL is one UNION ALL of
            /// per-source SELECTs wrapped in joins and two visibility filters.
            /// </summary>
            protected override void FormatQuery()
            {
                // Each UNION ALL branch must list the same 23 columns in the same order, because a
                // union takes its column names from the first branch. For example, the relation
                // branches select nr.EndNodeId without an alias, and it still lands in lintNodeId.
                // In the log branch, lintDiaryKindId is derived from lintLogKindId: 11 gives 8,
                // NULL gives NULL, 3 or less is kept (2 stays 2), 7 or 8 gives 2, 24 or 25 gives
                // 12, and anything else (for example 5) gives 1. For non-admins the KindRight join
                // is inlined, so log rows appear only when one of the person's roles can read the
                // kind and the class matches or is NULL.
                _query = string.Format(@"SELECT AUX.*, P.sPerson AS RemovedByPerson, P.PersonPortraitHash RemovedByPersonPortraitHash
FROM ( 
			SELECT
			D.*,
			CL.LocalizedText AS txtClass,
			N.lintIconId,
			N.txtName AS txtNode,
			DET.dteRqCreated AS dteDetectRqCreated,
			DETK.txtDetectKind,
			DETU.sPerson AS sDetectPerson,
			U.sPerson,
			U.iPersonId UserPersonId,
			U.PersonPortraitHash UserPortraitHash,
			coalesce(DICT.txtText, S.mString) AS txtDiaryKind
		FROM ( 
			SELECT * FROM (
						SELECT DISTINCT
							intLogId,
							0 AS intHistoryId,
							0 AS intNoticeId,
                            0 AS documentId,
							0 AS intInstHistId,
							0 AS intHdTicketId,
							CASE WHEN lintLogKindId=11 THEN 8 ELSE
								CASE WHEN lintLogKindId IS NULL THEN NULL ELSE
									CASE WHEN lintLogKindId<=3 THEN lintLogKindId ELSE
										CASE WHEN lintLogKindId>=7 AND lintLogKindId<=8 THEN 2 ELSE 
											case when lintLogKindId>=24 and lintLogKindId<=25 then 12 else 1 end
										end
									END
								END
							END AS lintDiaryKindId,
							lintNodeId,
							lintDetectId,
							dteLog AS dteDate,
							liLogPersonId AS liPersonId,
							lintLogKindId,
							cast(case lintLogKindId
								when 24 then (select mString from tString where iStringId=25)
								when 25 then (select mString from tString where iStringId=26)
								else '' 
							end as nvarchar(255)) txtSubject,
							CAST(L.txtLog AS NVARCHAR(512)) AS txtMsg,
							0 AS intHistoryFlags,
							0 AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							0 AS lintInstHistDiaryKindId,
							RemovedDate,
							RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
							FROM tblLog L 
									LEFT join tblKind k on k.intKindId=L.KindId
									LEFT join tblNode n on n.intNodeId=L.lintNodeId
									------ prava na vlastnosti --------- 
									" + (PersonPrincipal.CurrentPerson.IsAMAdmin() ? "" : @"join(
										select
											kr.KindId,
											kr.ClassId,
											kr.CanRead
										from KindRight kr
											join tRolePerson rp on rp.liRolePersonRoleId = kr.RoleId and rp.liRolePersonPersonId = @personId
										group by kr.KindId, kr.ClassId, kr.CanRead
										having kr.CanRead = 1
										) kr on kr.KindId = k.intKindId and(kr.ClassId is null or kr.ClassId = n.lintClassId)
										where CanRead = 1 ") + @" ---------------------------------

					) D 

					UNION ALL

					SELECT * FROM (
						SELECT
							NULL AS intLogId,
							intHistoryId,
							NULL AS intNoticeId,
                            NULL AS documentId,
							NULL AS intInstHistId,
							NULL AS intHdTicketId,
							5 AS lintDiaryKindId,
							lintNodeId,
							lintDetectId,
							dteDateTime AS dteDate,
							liPersonId,
							NULL AS lintLogKindId,
							D.txtText AS txtSubject,
							CASE WHEN intFlags = 768 THEN
							replace(replace(T.mString,'$1',ISNULL(txtOp2NodeName, T2.mString)),'$2',ISNULL(txtOpNodeName, T2.mString)) 
							ELSE ISNULL(txtOpNodeName,'') END AS txtMsg,
							  intFlags,
							  NULL AS lintDocumentKindId,
							  lintOpNodeId,
							cast(0 as bit) AS hasAttachments,
							NULL AS lintInstHistDiaryKindId,
							RemovedDate,
							RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						FROM
							tblHistory AS H
							INNER JOIN(SELECT lintHistoryFlags, txtText FROM tblDict) AS D ON D.lintHistoryFlags = H.intFlags
							LEFT JOIN tblNode AS N ON N.intNodeId = H.lintOpNodeId
							LEFT JOIN tString AS T ON T.iStringId = 30
							LEFT JOIN tString AS T2 ON T2.iStringId = 31
					) D 

					UNION ALL

					SELECT* FROM(
						SELECT
							NULL AS intLogId,
							NULL AS intHistoryId,
							n.intNoticeId,
                            NULL AS documentId,
							NULL AS intInstHistId,
							NULL AS intHdTicketId,
							4 AS lintDiaryKindId,
							n.lintNodeId,
							NULL AS lintDetectId,
							n.dteDateTime AS dteDate,
							n.liPersonId,
							NULL AS lintLogKindId,
							n.txtSubject,
							CAST(n.txtDesc as nvarchar(255)) AS txtMsg,
							NULL AS intHistoryFlags,
							NULL AS lintDocumentKindId,
							NULL AS lintHistoryOpNodeId,
							cast(case when att.cnt > 0 then 1 else 0 end as bit) hasAttachments,
							NULL AS lintInstHistDiaryKindId,
							RemovedDate,
							RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						FROM tblNotice n
							left join (select
									d.AMNoticeId,
									count(*) cnt
								from tDocument d
								group by d.AMNoticeId
							) att on att.AMNoticeId=n.intNoticeId
					) D 

					UNION ALL

                    SELECT * FROM (
	                    SELECT
		                    NULL AS intLogId,
		                    NULL AS intHistoryId,
		                    NULL AS intNoticeId,
                            D.id AS documentId,
		                    NULL AS intInstHistId,
		                    NULL AS intHdTicketId,
		                    CASE WHEN D.dteRemoved IS NOT NULL THEN 11 ELSE 6 END AS lintDiaryKindId,
		                    nd.lintNodeId,
		                    NULL AS lintDetectId,
		                    IssuedDate AS dteDate,
		                    D.liCreatedPersonId AS liPersonId,
		                    NULL AS lintLogKindId,
		                    DCT.txtText AS txtSubject,
		                    D.IdNumber AS txtMsg,
		                    NULL AS intHistoryFlags,
		                    D.lintDocumentKindId,
		                    NULL AS lintHistoryOpNodeId,
		                    cast(case when dr.PersonId is null then 0 else case when att.cnt > 0 then 1 else 0 end end as bit) as hasAttachments,
		                    NULL AS lintInstHistDiaryKindId,
		                    RemovedDate,
		                    RemovedByPersonId,
		                    D.DocumentFolderId,
		                    NULL AS DiaryKindStringId
	                    FROM tblDocument D
		                    INNER JOIN NodeDocument AS nd ON nd.AMDocumentId = D.id
		                    INNER JOIN tblDict AS DCT ON DCT.lintDocumentKindId = D.lintDocumentKindId
		                    left join (
			                    select
				                    d.AMDocumentId,
				                    count(*) cnt
			                    from tDocument d
			                    group by d.AMDocumentId
		                    ) att on att.AMDocumentId=D.id
		                    --prava na slozku dokumentu
		                    left join (
			                    select distinct
				                    dfr.DocumentFolderId,
				                    coalesce(dfr.PersonId,rp.liRolePersonPersonId) PersonId
			                    from DocumentFolderRight dfr
				                    left join tRolePerson rp on rp.liRolePersonRoleId=dfr.RoleId
			                    where dfr.CanRead=1
		                    ) dr on dr.DocumentFolderId=D.DocumentFolderId and dr.PersonId=@personId
	                ) D

                    UNION ALL

					SELECT* FROM(
						SELECT
							NULL AS intLogId,
							NULL AS intHistoryId,
							NULL AS intNoticeId,
                            NULL AS documentId,
							intInstHistId,
							NULL AS intHdTicketId,
							7 AS lintDiaryKindId,
							lintNodeId,
							lintDetectId,
							dteDate,
							liPersonId,
							NULL AS lintLogKindId,
							txtSubject,
							P.txtProductName AS txtMsg,
							NULL AS intHistoryFlags,
							NULL AS lintDocumentKindId,
							NULL AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						FROM(
							SELECT
								intInstHistId,
								lintComputerNodeId AS lintNodeId,
								lintInstallDetectId AS lintDetectId,
								lintProductId,
								Installed dteDate,
								(SELECT iPersonId FROM tPerson WHERE bPersonSystem = 1) AS liPersonId,
  								(SELECT txtText FROM tblDict WHERE lintInstallMsgId = 0) AS txtSubject,
								2 AS lintInstHistDiaryKindId
							FROM tblInstHist
							where dteInstallDetected IS NOT NULL

							UNION ALL

							SELECT
								intInstHistId,
								lintComputerNodeId AS lintNodeId,
								lintInstallDetectId AS lintDetectId,
								lintProductId,
								Installed dteDate,
								liInstalledPersonId AS liPersonId,
								(SELECT txtText FROM tblDict WHERE lintInstallMsgId = 1) AS txtSubject,
								1 AS lintInstHistDiaryKindId
							FROM tblInstHist
							where dteInstalled IS NOT NULL

							UNION ALL

							SELECT
								intInstHistId,
								lintComputerNodeId AS lintNodeId,
								lintUnistallDetectId AS lintDetectId,
								lintProductId,
								Uninstalled dteDate,
								(SELECT iPersonId FROM tPerson WHERE bPersonSystem = 1) AS liPersonId,
  								(SELECT txtText FROM tblDict WHERE lintInstallMsgId = 2) AS txtSubject,
								4 AS lintInstHistDiaryKindId
							FROM tblInstHist
							where dteUninstallDetected IS NOT NULL


							UNION ALL

							SELECT
								intInstHistId,
								lintComputerNodeId AS lintNodeId,
								lintUnistallDetectId AS lintDetectId,
								lintProductId,
								Uninstalled dteDate,
								liUninstalledPersonId AS liPersonId,
								(SELECT txtText FROM tblDict WHERE lintInstallMsgId = 3) AS txtSubject,
								3 AS lintInstHistDiaryKindId
							FROM tblInstHist
							where dteUninstalled IS NOT NULL
							) AS IH
							INNER JOIN vProduct AS P ON P.intProductId = IH.lintProductId
					) D 

					UNION ALL

                    SELECT * FROM (
	                    SELECT
		                    NULL AS intLogId,
		                    NULL AS intHistoryId,
		                    NULL AS intNoticeId,
                            NULL AS documentId,
		                    NULL AS intInstHistId,
		                    HDT.iHdTicketId AS intHdTicketId,
		                    9 AS lintDiaryKindId,
		                    TN.NodeId AS lintNodeId,
		                    NULL AS lintDetectId,
		                    HDT.dHdTicket AS dteDate,
		                    TN.CreatedByPersonId AS liPersonId,
		                    NULL AS lintLogKindId,
		                    HDT.sHdTicket + ' (' + HDT.sHdTicketMessageTag + ')' AS txtSubject,
		                    CONVERT(NVARCHAR(255),tAct.mActNotice) AS txtMsg,
		                    NULL AS intHistoryFlags,
		                    NULL AS lintDocumentKindId,
		                    NULL AS lintHistoryOpNodeId,
		                    cast(0 as bit) AS hasAttachments,
		                    NULL AS lintInstHistDiaryKindId,
		                    NULL RemovedDate,
		                    NULL RemovedByPersonId,
		                    NULL AS DocumentFolderId,
		                    NULL AS DiaryKindStringId
	                    FROM tHdTicket AS HDT
		                    LEFT JOIN tAct ON tAct.iActId=HDT.liHdTicketStartingActId
		                    JOIN TicketNode TN ON TN.TicketId = HDT.iHdTicketId AND TN.Removed IS NULL
	                    WHERE HDT.dHdTicketRemoved IS NULL
                    ) D
					
					UNION ALL

					/* pujceni veci */
					SELECT* FROM(
						SELECT
							NULL AS intLogId,
							NULL AS intHistoryId,
							NULL AS intNoticeId,
                            NULL AS documentId,
							NULL AS intInstHistId,
							NULL AS intHdTicketId,
							10 AS lintDiaryKindId,
							lintPersonNodeId AS lintNodeId,
							NULL AS lintDetectId,
							dteLended AS dteDate,
							liLendingPersonId,
							NULL AS lintLogKindId,
							(select txtText from tblDict where lintLendSubjId = 0) AS txtSubject,
							  REPLACE(REPLACE((SELECT txtText FROM tblDict WHERE lintLendMsgId = 0), '$1', d.txtText),'$2',CASE WHEN m.IdNumber IS NULL THEN '' ELSE m.IdNumber END) as txtMsg,
							0 AS intHistoryFlags,
							NULL AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							NULL AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						FROM MediaLend ml
							inner join tblMedia as m on m.id = ml.MediaId
							inner join tblDict as d on d.lintMediaTypeId = m.lintMediaTypeId
					) D 

					/* vraceni veci */
					UNION ALL

					SELECT* FROM(
						SELECT
							NULL AS intLogId,
							NULL AS intHistoryId,
							NULL AS intNoticeId,
                            NULL AS documentId,
							NULL AS intInstHistId,
							NULL AS intHdTicketId,
							10 AS lintDiaryKindId,
							lintPersonNodeId AS lintNodeId,
							NULL AS lintDetectId,
							dteReturned AS dteDate,
							liAcceptingPersonId,
							NULL AS lintLogKindId,
							(select txtText from tblDict where lintLendSubjId = 1) AS txtSubject,
							  REPLACE(REPLACE((SELECT txtText FROM tblDict WHERE lintLendMsgId = 1), '$1', d.txtText),'$2',CASE WHEN m.IdNumber IS NULL THEN '' ELSE m.IdNumber END) as txtMsg,
							0 AS intHistoryFlags,
							NULL AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							NULL AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						FROM MediaLend ml
							inner join tblMedia as m on m.id = ml.MediaId
							inner join tblDict as d on d.lintMediaTypeId = m.lintMediaTypeId
						WHERE dteReturned IS NOT NULL
					) D 

					union all

					--prideleni lic
					SELECT* FROM(
						select
							null as intLogId,
							null AS intHistoryId,
							null AS intNoticeId,
                            NULL AS documentId,
							null AS intInstHistId,
							null AS intHdTicketId,
							12 AS lintDiaryKindId,
							DestNodeId,
							null AS lintDetectId,
							AssignedDate AS dteDate,
							AssignedPersonId,
							24 AS lintLogKindId,
							cast((select mString from tString where iStringId = 25) as nvarchar(255)) AS txtSubject,
							  replace(replace((select mString from tString where iStringId = 18), '$1', lhia.LicInfo),'$2',lhia.ItemInfo) AS txtMsg,
							0 AS intHistoryFlags,
							null AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							null AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						FROM LicHistItemAssign lhia
							join tString s on s.iStringId = 18
						where lhia.DestNodeId is not null
					) D 

					union all

					--odebrani lic
					SELECT* FROM(
						select
							null as intLogId,
							null AS intHistoryId,
							null AS intNoticeId,
                            NULL AS documentId,
							null AS intInstHistId,
							null AS intHdTicketId,
							12 AS lintDiaryKindId,
							SrcNodeId,
							null AS lintDetectId,
							AssignedDate AS dteDate,
							AssignedPersonId,
							25 AS lintLogKindId,
							cast((select mString from tString where iStringId = 26) as nvarchar(255)) AS txtSubject,
							  replace(replace((select mString from tString where iStringId = 19), '$1', lhia.LicInfo),'$2',lhia.ItemInfo) AS txtMsg,
							0 AS intHistoryFlags,
							null AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							null AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						FROM LicHistItemAssign lhia
							join tString s on s.iStringId = 19
						where lhia.SrcNodeId is not null
					) D

					union all

					--sam alert
					SELECT* FROM(
						select
							null as intLogId,
							null AS intHistoryId,
							null AS intNoticeId,
                            NULL AS documentId,
							null AS intInstHistId,
							null AS intHdTicketId,
							13 AS lintDiaryKindId,
							sa.ComputerId,
							null AS lintDetectId,
							sa.SentDate AS dteDate,
							p.iPersonId,
							28 AS lintLogKindId,
							tit.mString AS txtSubject,
							replace(replace(replace(msg.mString, '$1', pr.txtProductName), '$2', sa.SequenceNum), '$3', sa.Recipients) AS txtMsg,
							0 AS intHistoryFlags,
							null AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							null AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							NULL AS DiaryKindStringId
						from SamAlert sa
							join tPerson p on p.bPersonSystem = 1
							join tString tit on tit.iStringId = 27
							join tString msg on msg.iStringId = 28
							join vProduct pr on pr.intProductId = sa.ProductId
					) D

					union all

					-- Přidána vazba - směr BeginNode -> EndNode
					SELECT * FROM (
						select
							null as intLogId,
							null AS intHistoryId,
							null AS intNoticeId,
                            NULL AS documentId,
							null AS intInstHistId,
							null AS intHdTicketId,
							null AS lintDiaryKindId,
							nr.EndNodeId,
							null AS lintDetectId,
							nr.CreatedDate AS dteDate,
							nr.CreatedByPersonId AS liPersonId,
							null AS lintLogKindId,
							'' AS txtSubject,
							replace(replace(s.mString,'$1',nrt.EndName),'$2',n.txtName) AS txtMsg,
							0 AS intHistoryFlags,
							null AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							null AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							90 AS DiaryKindStringId
						FROM NodeRelation nr
							join tString s on s.iStringId=91
							join NodeRelationType nrt on nr.NodeRelationTypeId = nrt.id
							join tblNode n on n.intNodeId=nr.BeginNodeId
					) D

					union all

					-- Přidána vazba - směr EndNode -> BeginNode
					SELECT * FROM (
						select
							null as intLogId,
							null AS intHistoryId,
							null AS intNoticeId,
                            NULL AS documentId,
							null AS intInstHistId,
							null AS intHdTicketId,
							null AS lintDiaryKindId,
							nr.BeginNodeId,
							null AS lintDetectId,
							nr.CreatedDate AS dteDate,
							nr.CreatedByPersonId AS liPersonId,
							null AS lintLogKindId,
							'' AS txtSubject,
							replace(replace(s.mString,'$1',nrt.BeginName),'$2',n.txtName) AS txtMsg,
							0 AS intHistoryFlags,
							null AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							null AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							90 AS DiaryKindStringId
						FROM NodeRelation nr
							join tString s on s.iStringId=91
							join NodeRelationType nrt on nr.NodeRelationTypeId = nrt.id
							join tblNode n on n.intNodeId=nr.EndNodeId
					) D

					union all

					-- Odebrána vazba - směr BeginNode -> EndNode
					SELECT * FROM (
							select
							null as intLogId,
							null AS intHistoryId,
							null AS intNoticeId,
                            NULL AS documentId,
							null AS intInstHistId,
							null AS intHdTicketId,
							null AS lintDiaryKindId,
							nr.EndNodeId,
							null AS lintDetectId,
							nr.RemovedDate AS dteDate,
							nr.RemovedByPersonId AS liPersonId,
							null AS lintLogKindId,
							'' AS txtSubject,
							replace(replace(s.mString,'$1',nrt.EndName),'$2',n.txtName) AS txtMsg,
							0 AS intHistoryFlags,
							null AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							null AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							90 AS DiaryKindStringId
						FROM NodeRelation nr
							join tString s on s.iStringId=92
							join NodeRelationType nrt on nr.NodeRelationTypeId = nrt.id
							join tblNode n on n.intNodeId=nr.BeginNodeId
						WHERE nr.RemovedDate is not null
					) D

					union all

					-- Odebrána vazba - směr EndNode -> BeginNode
					SELECT * FROM (
						select
							null as intLogId,
							null AS intHistoryId,
							null AS intNoticeId,
                            NULL AS documentId,
							null AS intInstHistId,
							null AS intHdTicketId,
							null AS lintDiaryKindId,
							nr.BeginNodeId,
							null AS lintDetectId,
							nr.RemovedDate AS dteDate,
							nr.RemovedByPersonId AS liPersonId,
							null AS lintLogKindId,
							'' AS txtSubject,
							replace(replace(s.mString,'$1',nrt.BeginName),'$2',n.txtName) AS txtMsg,
							0 AS intHistoryFlags,
							null AS lintDocumentKindId,
							0 AS lintHistoryOpNodeId,
							cast(0 as bit) AS hasAttachments,
							null AS lintInstHistDiaryKindId,
							NULL RemovedDate,
							NULL RemovedByPersonId,
							NULL AS DocumentFolderId,
							90 AS DiaryKindStringId
						FROM NodeRelation nr
							join tString s on s.iStringId=92
							join NodeRelationType nrt on nr.NodeRelationTypeId = nrt.id
							join tblNode n on n.intNodeId=nr.EndNodeId
						WHERE nr.RemovedDate is not null
					) D
		) AS D
			LEFT JOIN tblDetect AS DET ON DET.intDetectId = D.lintDetectId
			LEFT JOIN tblNode AS N ON N.intNodeId = D.lintNodeId
			LEFT JOIN vClassLoc CL ON CL.lintClassId = N.lintClassId and CL.ClassLocaleId = @localeId
			LEFT JOIN vDetectKind AS DETK ON DETK.intDetectKindId = DET.lintDetectKindId
			LEFT JOIN tPerson AS DETU ON DETU.iPersonId = DET.liRqCreatedPersonId
			LEFT JOIN tPerson AS U ON U.iPersonId = D.liPersonId
			LEFT JOIN tblDict AS DICT ON DICT.lintDiaryKindId = D.lintDiaryKindId
			LEFT JOIN tString AS S ON S.iStringId = D.DiaryKindStringId
		WHERE RemovedDate IS NULL OR @isAssetAdmin = 1
			OR(D.lintDiaryKindId IN(1, 2, 3, 5, 8) AND @isAssetManager = 1)
			OR(D.lintDiaryKindId = 4 AND D.liPersonId = @personId)
			OR(D.lintDiaryKindId IN(6, 11) AND(@isAssetManager = 1 OR @isLicManager = 1))
) AS AUX
LEFT JOIN tPerson P ON iPersonId = RemovedByPersonId
WHERE lintNodeId = @objectId");
                // @personId is used three times: in the KindRight role join for non-admins, in the
                // document folder read-right join, and in the rule that shows removed notices
                // (kind 4) only to their author. A document row gets hasAttachments 1 only when
                // that folder right exists and tDocument holds at least one attachment.
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                // Applied in the outermost WHERE after all the unions and joins, so every source
                // branch is filtered by lintNodeId only at the end.
                _whereParameters.Add("objectId", ((ObjectDiaryGrid)_grid).ObjectId, DbType.Int32);
                // The admin flag does two jobs. At build time it leaves the KindRight join out of
                // the log branch, and inside the query it lets rows with a non-null RemovedDate
                // through for any kind.
                _whereParameters.Add("isAssetAdmin", PersonPrincipal.CurrentPerson.IsAMAdmin(), DbType.Boolean);
                // For removed rows, asset managers see kinds 1, 2, 3, 5 and 8, and also document
                // kinds 6 and 11. A document row gets kind 11 when dteRemoved is set and 6
                // otherwise.
                _whereParameters.Add("isAssetManager", PersonPrincipal.CurrentPerson.HaveGlobalRole(BehaviorId.AM_Asset), DbType.Boolean);
                // License managers see removed document rows of kinds 6 and 11 only. Removed rows
                // of other kinds stay hidden unless another condition in the filter admits them.
                _whereParameters.Add("isLicManager", PersonPrincipal.CurrentPerson.HaveGlobalRole(BehaviorId.AM_Lic), DbType.Boolean);
                // Selects the vClassLoc text for txtClass. If a class has no entry for this
                // locale, the LEFT JOIN leaves txtClass NULL, and the class cell then gets no
                // icon.
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
                // Taken from a database property and set on the response together with the query.
                // The query text itself never reads this value.
                _archiveMonths = DbProperty.AssetManagement_DiaryArchiveMonths;
            }
        }
    }
}
