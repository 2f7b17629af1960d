/*
 * Turns comma-separated id strings and edit models from the web layer into calls on API.SD.Section
 * that add, update, replace and delete a section's rights and SLA rights. Most of these calls pass
 * PersonPrincipal.CurrentPersonId. SectionRightsGrid is a WebGrid listing the rights of one
 * section, identified by iHdSectionId. Each of its constructors declares columns and then loads
 * saved state. A "select" callback or the initial select builds a SectionRightsSelectResponse,
 * whose SQL joins the rights rows to roles and persons for that section id. InitialSelect puts the
 * section id into the response's additional parameters under the same key that the dictionary
 * constructor reads back.
 */
using Mimerex.API;
using Mimerex.API.Common.Model.Database;
using Mimerex.API.SD;
using Mimerex.API.SD.Exceptions;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Common;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using static Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.ColumnDefinition;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Slas;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Sections
{
    /// <summary>
    /// Model class that defines model for One right selected in "Edit" mode of SectionRightsGrid
    /// </summary>
    public class SectionRight
    {
        /// <summary>
        /// The member name (a role or a person), portrait data and one flag per right. The flags
        /// correspond to the bit columns of the grid below.
        /// </summary>
        public string Role { get; set; }
        public string Person { get; set; }
        public int? PersonId { get; set; }
        public string PersonPortraitHash { get; set; }
        public bool Solver { get; set; }
        public bool Operator { get; set; }
        public bool Manager { get; set; }
        public bool Reader { get; set; }
        public bool ExceptionalSolver { get; set; }
        public bool RequestsReporter { get; set; }
        public bool SolverGroup { get; set; }

        /// <summary>
        /// A non-zero destinationSectionId wins, and the list is ignored. Otherwise the list is
        /// split on commas, so "4, 7" becomes [4, 7], because Convert.ToInt32 accepts surrounding
        /// spaces. An empty piece, as in "4,,7", throws FormatException. When no target is left,
        /// API.SD.Section is not called.
        /// </summary>
        public static void ReplaceAllRights(int sourceSectionId, int destinationSectionId, string destinationSectionsIds)
        {
            var destinationSectIds = new int[] { };
            if (destinationSectionId != 0)
            {
                destinationSectIds = new int[] { destinationSectionId };
            }
            else
            {
                if (!string.IsNullOrEmpty(destinationSectionsIds))
                {
                    destinationSectIds = destinationSectionsIds.Split(',').Select(n => Convert.ToInt32(n)).ToArray();
                }
            }

            if (destinationSectIds.Any())
            {
                API.SD.Section.ReplaceRights(sourceSectionId, destinationSectIds, PersonPrincipal.CurrentPersonId);
            }
        }

        /// <summary>
        /// With Type 1 and a non-empty RolesIds or PersonsIds, the rights are added in bulk for
        /// those roles and persons, and the method returns. In every other case the model's
        /// SectionIds or iSlaRightsId decides whether it adds per section, updates, or adds once.
        /// </summary>
        public static void AddOUpdateSlaRight(EditSlaRightsModel model)
        {
            if (model.Type == 1)
            {
                if (!string.IsNullOrEmpty(model.RolesIds) || !string.IsNullOrEmpty(model.PersonsIds))
                {
                    var personsIds = model.PersonsIds.ToIntList(); ;
                    var rolesIds = model.RolesIds.ToIntList();
                    API.SD.Section.AddSlaRights(model, rolesIds, personsIds, PersonPrincipal.CurrentPersonId);
                    return;
                }
            }

            // Reached with Type 1 only when both id strings are empty. SectionRightsMemberId then
            // fills the person field or the role field depending on IsPerson, and the other field
            // is set to null.
            if (model.Type == 1)
            {
                model.liSlaRightsPersonId = model.IsPerson ? model.SectionRightsMemberId : default(int?);
                model.liSlaRightsRoleId = !model.IsPerson ? model.SectionRightsMemberId : default(int?);
            }

            if (!string.IsNullOrEmpty(model.SectionIds))
            {
                var secIds = model.SectionIds.Split(',').Select(n => Convert.ToInt32(n)).ToArray();
                // The same model object is reused for each section: liHdSectionId is overwritten
                // before each AddSlaRight call. After the loop it holds the last id, so "3,9"
                // leaves it at 9.
                foreach (var id in secIds)
                {
                    model.liHdSectionId = id;
                    API.SD.Section.AddSlaRight(model, PersonPrincipal.CurrentPersonId);
                }
            }
            else if (model.iSlaRightsId != 0)
            {
                API.SD.Section.UpdateSlaRight(model, PersonPrincipal.CurrentPersonId);
            }
            else
            {
                API.SD.Section.AddSlaRight(model, PersonPrincipal.CurrentPersonId);
            }
        }

        /// <summary>
        /// A null or empty string becomes a single empty piece after Split, and int.Parse throws
        /// FormatException on it. Nothing is deleted in that case.
        /// </summary>
        public static void DeleteSlaRights(string rightIds)
        {
            var ids = (rightIds ?? "").Split(',').Select(int.Parse).ToArray();
            API.SD.Section.DeleteSlaRights(ids, PersonPrincipal.CurrentPersonId);
        }

        /// <summary>
        /// Same parsing as DeleteSlaRights, but the ids are section ids. All SLA rights of those
        /// sections are removed.
        /// </summary>
        public static void DeleteSlaRightsBySectionIds(string sectionIds)
        {
            var ids = (sectionIds ?? "").Split(',').Select(int.Parse).ToArray();
            API.SD.Section.DeleteAllSlaRights(ids, PersonPrincipal.CurrentPersonId);
        }

        /// <summary>
        /// The target sections are chosen as in ReplaceAllRights. OverwriteByRequestersOfService
        /// copies SLA rights from ModelSectionId to the targets. Any other method turns on
        /// inheritance for each target instead.
        /// </summary>
        public static void ReplaceSlaRights(ReplaceAllRightsModel model)
        {
            var savSectIds = new int[] { };
            if (model.SectionId != 0)
            {
                savSectIds = new int[] { model.SectionId };
            }
            else
            {
                if (!string.IsNullOrEmpty(model.SectionsIds))
                {
                    savSectIds = model.SectionsIds.Split(',').Select(n => Convert.ToInt32(n)).ToArray();
                }
            }

            if (savSectIds.Any())
            {
                if (model.ReplaceRights == ReplaceAllRightsModel.ReplaceMethod.OverwriteByRequestersOfService)
                {
                    API.SD.Section.ReplaceSlaRights(model.ModelSectionId, savSectIds, PersonPrincipal.CurrentPersonId);
                }
                else
                {
                    // A failure on one section does not stop the loop. Only the last error text is
                    // kept, and it is raised as InheritanceException after every section has been
                    // tried.
                    var inheritException = string.Empty;
                    foreach (var item in savSectIds)
                    {
                        try
                        {
                            API.SD.Section.EnableInheritance(item, true);
                        }
                        catch (Exception ex) {
                            // With ModelSectionId 0, the error uses the localized multi-section
                            // recursion message rather than the exception's own message.
                            if (model.ModelSectionId == 0)
                            {
                                inheritException = Localization.InheritanceRecursionMultiple;
                            }
                            else
                                inheritException = ex.Message;
                        }

                    }
                    if (!string.IsNullOrEmpty(inheritException))
                        throw new InheritanceException(inheritException);
                }
            }
        }

        /// <summary>
        /// Adds or updates(based iHdSectionRightsId) a right
        /// </summary>
        /// <param name="model">model with data</param>
        public static void AddOrUpdateRight(EditRightsModel model)
        {
            // Same bulk shortcut as the SLA version: with Type 1 and role or person id lists,
            // AddRights receives both lists and the method returns.
            if (model.Type == 1)
            {
                if (!string.IsNullOrEmpty(model.RolesIds) || !string.IsNullOrEmpty(model.PersonsIds))
                {
                    var personsIds = model.PersonsIds.ToIntList(); ;
                    var rolesIds = model.RolesIds.ToIntList();
                    API.SD.Section.AddRights(model, rolesIds, personsIds, PersonPrincipal.CurrentPersonId);
                    return;
                }
            }
            if (!string.IsNullOrEmpty(model.SectionIds))
            {
                // Unlike the SLA path, all section ids go to a single AddRights call instead of
                // one call per section.
                var secIds = model.SectionIds.Split(',').Select(n => Convert.ToInt32(n)).ToArray();
                API.SD.Section.AddRights(model, secIds, PersonPrincipal.CurrentPersonId);
            }
            else if (model.iHdSectionRightsId != 0)
            {
                // Both member ids are cleared before one is set. This stops an edited right that
                // switches from role to person, or back, from keeping its old id. For example,
                // IsPerson true with SectionRightsMemberId 12 gives person 12 and role null.
                model.liHdSectionRightsRoleId = model.liHdSectionRightsPersonId = null;
                if (model.IsPerson)
                    model.liHdSectionRightsPersonId = model.SectionRightsMemberId;
                else
                    model.liHdSectionRightsRoleId = model.SectionRightsMemberId;
                API.SD.Section.UpdateRight(model, PersonPrincipal.CurrentPersonId);
            }
            else
            {
                // iHdSectionRightsId is 0 here, so the model is saved as a new single right
                // without reshaping its member fields.
                API.SD.Section.AddRight(model, PersonPrincipal.CurrentPersonId);
            }
        }

        /// <summary>
        /// Deletes right
        /// </summary>
        /// <param name="id">"iHdSectionRightsId"</param>
        public static void DeleteRight(int id)
        {
            API.SD.Section.DeleteRight(id, PersonPrincipal.CurrentPersonId);
        }

        /// <summary>
        /// Deletes selected rights
        /// </summary>
        /// <param name="ids">list of ids that represents "iHdSectionRightsId"</param>
        public static void DeleteRights(string ids)
        {
            // Parsed like DeleteSlaRights: a null or empty ids string throws FormatException
            // before anything is deleted.
            var selectedIds = (ids ?? "").Split(',').Select(int.Parse).ToArray();
            API.SD.Section.DeleteRights(selectedIds, PersonPrincipal.CurrentPersonId);
        }

        /// <summary>
        /// Deletes rights by section ids
        /// </summary>
        /// <param name="sectionsIds">sections ids</param>
        public static void DeleteRightsBySectionIds(string sectionsIds)
        {
            // The ids are section ids. All section rights of each listed section are removed, and
            // the individual right ids are not needed.
            var ids = (sectionsIds ?? "").Split(',').Select(int.Parse).ToArray();
            API.SD.Section.DeleteAllRights(ids, PersonPrincipal.CurrentPersonId);
        }
    }

    /// <summary>
    /// Rights grid model
    /// </summary>
    [AccessAuthorize(Roles = "Administrator, SectionAdmin, SettingsManager")]
    public class SectionRightsGrid : WebGrid
    {
        /// <summary>
        /// The member names are compared by nameof with dbColumn in CustomViewParameters.
        /// sHdSectionRightsMember, Type and RequesterRole also match aliases produced by the select
        /// query.
        /// </summary>
        public enum ColumnIds
        {
            Empty = 0,
            sHdSectionRightsMember = 1,
            bHdSectionRightsOperator = 2,
            bHdSectionRightsManager = 3,
            bHdSectionRightsSolver = 4,
            Empty1 = 5,
            Empty2 = 6,
            Reader = 7,
            ExceptionalSolver = 8,
            RequesterRole = 9,
            cCheckBoxSelect = 10,
            Type = 11,
            IrregularOperator = 12,
            SolverGroup = 13
        }

        //GRID PROPERTIES

        public const string PROFILE_NAME = "Hd\\HdSectionRightsListCtrl";

        /// <summary>
        /// Section id
        /// </summary>
        public int iHdSectionId { get; set; }

        /// <summary>
        /// Method SectionRightsGrid constructor
        /// </summary>
        public SectionRightsGrid()
            : base(PROFILE_NAME)
        {
            // The parameterless constructor leaves iHdSectionId at 0. The query's sectionId
            // parameter stays 0 unless the property is set afterwards.
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Method 2 SectionRightsGrid constructor
        /// </summary>
        /// <param name="id">Section id</param>
        public SectionRightsGrid(int id)
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            iHdSectionId = id;

            DeclareColumns();
            LoadState();
        }

        public SectionRightsGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {

            AllowHighlight = true;
            AllowClickToUrl = true;

            // additionalData must contain "iHdSectionId" with an integer value. A missing key
            // throws KeyNotFoundException, and a non-number throws FormatException.
            iHdSectionId = int.Parse(additionalData["iHdSectionId"]);

            DeclareColumns();
            LoadState();
        }


        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Load default state
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Hd_HdSectionRightsListCtrl), null);
        }

        /// <summary>
        /// The first load runs the query synchronously. It then records the section id under
        /// "iHdSectionId", the key the dictionary constructor parses.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            var resp = new SectionRightsSelectResponse(this, ctx);
            resp.Execute();
            resp.AdditionalParameters["iHdSectionId"] = iHdSectionId.ToString();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SectionRightsSelectResponse(model, this, ctx);
        }
        /// <summary>
        /// A null model returns null. Only the "select" callback is handled, and any other callback
        /// name also returns null.
        /// </summary>
        public override async System.Threading.Tasks.Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx) {
            CallbackResponse resp = null;

            if (model == null)
            {
                return resp;
            }

            switch (model.callback)
            {
                case "select":
                    resp =  new SectionRightsSelectResponse(model, this, ctx);
                    await ((SelectCallbackResponse)resp).ExecuteAsync();
                    break;
            }
            return resp;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);
            var param = new List<string>();

            // Member cells get a portrait built from the person id, member name and hash. The last
            // argument is true only when iPersonId is non-null. In role rows the person join finds
            // nothing, so that value is null.
            if (dbColumn == nameof(ColumnIds.sHdSectionRightsMember))
            {
                return PortraitModel.GetPortraitCellData(rowData["iPersonId"],rowData["sHdSectionRightsMember"],rowData["PersonPortraitHash"],false, rowData["iPersonId"]!=null);
            }
            else if (dbColumn == nameof(ColumnIds.RequesterRole))
            {
                // Requester role cells reuse the portrait cell with the role name only: no person
                // id and no hash.
                return PortraitModel.GetPortraitCellData(null, rowData["RequesterRole"], null, false, false);
            }
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }
        /// <summary>
        /// Several labels differ from the enum names. bHdSectionRightsOperator is shown as
        /// MainSolver, and IrregularOperator as RequestsReporter.
        /// </summary>
        public override void DeclareColumns()
        {
            // Checkbox select column
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            AddDbColumn<ColumnIds>(Localization.Type, ColumnIds.Type, SqlDbType.NVarChar, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.GroupPerson, ColumnIds.sHdSectionRightsMember, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.MainSolver, ColumnIds.bHdSectionRightsOperator, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ManagerRole, ColumnIds.bHdSectionRightsManager, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Solver, ColumnIds.bHdSectionRightsSolver, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Reader, ColumnIds.Reader, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ExceptionalSolver, ColumnIds.ExceptionalSolver, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.RequestsReporter, ColumnIds.IrregularOperator, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.SolverGroup, ColumnIds.SolverGroup, SqlDbType.Bit, null, EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.ForRequestersFromGroup, ColumnIds.RequesterRole, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/PortraitCell.cshtml", EGridListHeaderDataFlag.gccfSortable | EGridListHeaderDataFlag.gccfAlignLeft);
            // These data columns carry per-row values that have no visible column. iPersonId and
            // PersonPortraitHash are read from rowData in CustomViewParameters.
            AddDataColumn("iHdSectionRightsId", true);
            AddDataColumn("liHdSectionRightsPersonId");
            AddDataColumn("liHdSectionRightsRoleId");
            AddDataColumn("iPersonId");
            AddDataColumn("PersonPortraitHash");
        }


        /// <summary>
        /// Sorting uses the query alias that holds the role or person name, in ascending order.
        /// </summary>
        public override string DefaultSortExpression()
        {
            return "sHdSectionRightsMember ASC";
        }

        public class SectionRightsSelectResponse : SelectCallbackResponse
        {
            public SectionRightsSelectResponse(SectionRightsGrid grid, ControllerContext ctx)
                : base(grid, ctx)
            {
            }

            public SectionRightsSelectResponse(CallbackModel model, SectionRightsGrid grid, ControllerContext ctx)
                : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // A right with a role shows the role name and the group label. Otherwise it shows
                // the person's name and the person label. Because tPerson is left-joined, role
                // rows have a null p.dPersonRemoved and pass the filter. Rights of persons marked
                // as removed are excluded.
                _query = @"select
hdsr.*,
case when r.iRoleId is null then p.sPerson else r.sRole end as sHdSectionRightsMember,
case when r.iRoleId is null then @personTypeName else @groupTypeName end  as Type, 
rr.sRole as RequesterRole,
p.iPersonId,
p.PersonPortraitHash
from (tHdSectionRights as hdsr
left join tRole as r on r.iRoleId=hdsr.liHdSectionRightsRoleId) 
left join tPerson as p on p.iPersonId=hdsr.liHdSectionRightsPersonId 
left join tRole as rr on rr.iRoleId=hdsr.RequesterRoleId 
where hdsr.liHdSectionRightsHdSectionId=@sectionId AND p.dPersonRemoved IS NULL";

                _whereParameters.Add("sectionId", ((SectionRightsGrid)_grid).iHdSectionId, DbType.Int32);
                // Both type labels are taken from resources in the default database culture, not
                // the current UI culture. They are passed as parameters, not embedded in the SQL
                // text.
                _whereParameters.Add("personTypeName", Localization.ResourceManager.GetString("PersonShort", tLocale.GetDefaultDbCultureInfo()), DbType.String);
                _whereParameters.Add("groupTypeName", Localization.ResourceManager.GetString("Group", tLocale.GetDefaultDbCultureInfo()), DbType.String);
            }
        }
    }
}
