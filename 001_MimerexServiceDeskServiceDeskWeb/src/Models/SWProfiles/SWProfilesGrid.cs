/*
 * Defines the grid listing all profiles, with checkbox selection, highlighting and clickable rows.
 * Construction declares the columns and then loads saved state. The dictionary constructor
 * discards its data, and the query takes no parameters. Initial loads and "select" callbacks run
 * the nested select response over the whole tSwProfile table. CustomViewParameters picks an icon
 * that tells subprofiles apart from ordinary profiles.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.SWProfiles
{
    [AccessAuthorize(Roles = "Administrator,SWProfilesManager,SettingsManager")]
    public class SWProfilesGrid : WebGrid
    {
        /// <summary>
        /// Identifier passed to the base grid by the parameterless constructor, which the
        /// dictionary overload also uses.
        /// </summary>
        public const string PROFILE_NAME = "Asset\\SWProfilesListCtrl";

        public SWProfilesGrid()
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// Callback data is accepted and ignored, and construction is delegated to the
        /// parameterless constructor.
        /// </summary>
        public SWProfilesGrid(Dictionary<string, string> additionalData) : this() { }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default layout is read from a localized state string resource.
        /// </summary>
        public override void LoadDefaultState()
            => LoadState(
                GetStateString(Localization.Admin_SWProfiles_StateString)
            );

        /// <summary>
        /// Executes synchronously. Unlike the products grid, no additional parameters are added,
        /// since nothing filters this query.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SWProfilesSelectResponse response = new SWProfilesSelectResponse(this, ctx);
            response.Execute();
            return response;
        }

        /// <summary>
        /// Returns the response without executing it.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new SWProfilesSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model returns null. Any callback name other than "select" also returns null,
        /// since response is never assigned.
        /// </summary>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse response = null;

            if (model == null) return null;

            if (model.callback == "select")
            {
                response = new SWProfilesSelectResponse(model, this, ctx);
                await response.ExecuteAsync();
            }

            return response;
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, System.Collections.Generic.IDictionary<string, object> rowData, ControllerContext ctx)
        {
            var url = new UrlHelper(ctx.RequestContext);

            if (dbColumn == nameof(ColumnIds.sIcon))
            {
                var result = new Dictionary<string, object>();
                var icons = new List<Tuple<string, string, string>>();

                // Only a string form of "True" picks the subprofile icon. False, and DBNull (whose
                // string form is empty), both get the profile icon.
                if (rowData["bMemberSwProfile"].ToString() == "True")
                {
                    // The tuple holds an icon name, a colour class and a localized label. Both
                    // branches use black and differ only in icon and label.
                    icons.Add(new Tuple<string, string, string>("DatabaseView", "fabric-icon__black", Localization.Subprofile));
                }
                else
                {
                    icons.Add(new Tuple<string, string, string>("PreviewLink", "fabric-icon__black", Localization.Profile));
                }

                result.Add("showText", false);
                result.Add("icons", icons);

                return result;
            }

            // Every other column keeps the base grid's rendering.
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        public override void DeclareColumns()
        {
            // The ColumnIds names used here match the column names the select query returns.
            AddCheckboxColumn<ColumnIds>(ColumnIds.cCheckBoxSelect, 
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            // The query selects an empty string for sIcon. The visible content comes from
            // CustomViewParameters and is drawn by the fabric icon cell view.
            AddDbColumn<ColumnIds>(Localization.Icon, ColumnIds.sIcon, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false);
            AddDbColumn<ColumnIds>(Localization.Name, ColumnIds.sSwProfile, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Description, ColumnIds.mDescription, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(Localization.Notes, ColumnIds.mNotes, SqlDbType.NVarChar, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            // This bit column also drives the icon choice in CustomViewParameters.
            AddDbColumn<ColumnIds>(Localization.Subprofile, ColumnIds.bMemberSwProfile, SqlDbType.Bit, null,
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);


            // iSwProfileId has no ColumnIds member and is added only as a data column, with true
            // as its second argument.
            AddDataColumn("iSwProfileId", true);
        }

        public override string DefaultSortExpression()
        {
            // Sorts by profile name, ascending.
            return $"{nameof(ColumnIds.sSwProfile)} ASC";
        }

        #region Enums

        /// <summary>
        /// Members are referenced through nameof as column keys, so renaming one changes the key
        /// the query and rowData lookups must match.
        /// </summary>
        public enum ColumnIds
        {
            sIcon,
            sSwProfile, 
            mDescription,
            mNotes,
            bMemberSwProfile,
            cCheckBoxSelect
        }

        #endregion

        #region Callbacks

        /// <summary>
        /// Supplies this grid's SQL by setting _query. No where parameters are added.
        /// </summary>
        public class SWProfilesSelectResponse : SelectCallbackResponse
        {
            public SWProfilesSelectResponse(SWProfilesGrid grid, ControllerContext ctx)
                : base(grid, ctx) { }

            public SWProfilesSelectResponse(CallbackModel model, SWProfilesGrid grid, ControllerContext ctx)
                : base(model, grid, ctx) { }

            protected override void FormatQuery()
            {
                // Selects every profile with no WHERE clause. sIcon is an empty placeholder filled
                // in by CustomViewParameters.
                _query = $@"SELECT iSwProfileId, '' AS sIcon, sSwProfile, mDescription, mNotes, bMemberSwProfile FROM tSwProfile";
            }
        }


        #endregion
    }
}
