/*
 * Declares the grid of access rights for a single document folder: one row per DocumentFolderRight
 * entry, showing the person or role name and read, modify and delete flags. The folder id comes
 * either from the int constructor or from the "documentFolderId" entry in additionalData.
 * FormatQuery binds that id as a SQL parameter. Both the first load and "select" callbacks go
 * through DocumentFolderRightSelectResponse, which reads the id back from the grid it was given.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.DocumentFolders
{
    [AccessAuthorize(Roles = "Administrator, SettingsManager")]
    public class DocumentFolderRightsGrid : WebGrid
    {
        public const string PROFILE_NAME = @"WebApp\DocumentFolderRightsGrid";

        public enum ColumnIds
        {
            CheckBoxSelect,
            RoleOrPersonName,
            CanRead,
            CanModify,
            CanDelete,
        }

        /// <summary>
        /// The id that FormatQuery filters on; it is read when the query is built, not when the
        /// grid is created.
        /// </summary>
        public int DocumentFolderId { get; set; }

        public DocumentFolderRightsGrid(int documentFolderId) : base(PROFILE_NAME)
        {
            DocumentFolderId = documentFolderId;
            AllowHighlight = true;
            DeclareColumns();
            LoadState();

        }

        /// <summary>
        /// Int32.Parse throws if the "documentFolderId" key is missing or its value is not a whole
        /// number, for example "abc".
        /// </summary>
        public DocumentFolderRightsGrid(Dictionary<string, string> additionalData) : this(Int32.Parse(additionalData["documentFolderId"])) { }

        public override void DeclareColumns()
        {
            // Checkbox select
            AddCheckboxColumn(
                ColumnIds.CheckBoxSelect,
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter
                | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);


            AddDbColumn(Localization.GroupPerson, ColumnIds.RoleOrPersonName, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.ReadRight, ColumnIds.CanRead, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.EditRight, ColumnIds.CanModify, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.DeleteRight, ColumnIds.CanDelete, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // These data columns name fields selected in FormatQuery, so their spelling must stay
            // in step with the SQL.
            AddDataColumn("id", true);
            AddDataColumn("DocumentFolderId");
            AddDataColumn("PersonId");
            AddDataColumn("RoleId");
        }

        public override string DefaultSortExpression()
        {
            return $@"[{ColumnIds.RoleOrPersonName}] ASC";
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;
            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new DocumentFolderRightSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }


            return resp;
        }

        /// <summary>
        /// After Execute, the folder id is stored under "documentFolderId", the same key the
        /// Dictionary constructor parses. Responses from GetSelCallRes and HandleCallbackAsync do
        /// not set it.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var res = new DocumentFolderRightSelectResponse(this, ctx);
            res.Execute();
            res.AdditionalParameters["documentFolderId"] = DocumentFolderId.ToString();
            return res;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new DocumentFolderRightSelectResponse(model, this, ctx);
        }


        public class DocumentFolderRightSelectResponse : SelectCallbackResponse
        {
            public DocumentFolderRightSelectResponse(DocumentFolderRightsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
                
            }

            public DocumentFolderRightSelectResponse(CallbackModel model, DocumentFolderRightsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {

            }

            protected override void FormatQuery()
            {
                // ISNULL picks the person's name when the PersonId join matched, and the role's
                // name otherwise. For example, a row with PersonId null and RoleId 3 shows the
                // name of role 3. Both joins are LEFT, so a row with neither match still appears,
                // with a null name.
                _query = $@"
                        SELECT id, 
                        DocumentFolderId, 
                        PersonId, 
                        RoleId,
                        ISNULL(sPerson, sRole) as RoleOrPersonName,
                        CanRead, 
                        CanModify, 
                        CanDelete 
                        FROM DocumentFolderRight
                        LEFT JOIN tPerson ON tPerson.iPersonId=PersonId
                        LEFT JOIN tRole ON tRole.iRoleId=RoleId
                        WHERE DocumentFolderId = @id";
                // The folder id is passed as the @id parameter rather than written into the SQL
                // text, and it must be added for the WHERE clause to have a value.
                _whereParameters.Add("id", ((DocumentFolderRightsGrid)_grid).DocumentFolderId, DbType.Int32);
            }
        }

        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.DocumentFolderRights_StateString));
        }


    }
}
