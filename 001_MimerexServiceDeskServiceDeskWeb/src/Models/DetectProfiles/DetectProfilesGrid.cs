/*
 * Admin grid that lists detection profiles, limited by its attribute to the Administrator and
 * SettingsManager roles. The constructor declares the columns and then loads the grid's saved
 * state under PROFILE_NAME. Reading data goes through the nested DetectProfilesSelectResponse,
 * whose SQL joins DetectMethod twice to turn the hardware and software method ids into names.
 * InitialSelect runs that response at once, GetSelCallRes hands it back unexecuted for the caller
 * to run, and HandleCallbackAsync runs it asynchronously only for the "select" callback.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.DetectProfiles
{
    [AccessAuthorize(Roles = "Administrator,SettingsManager")]
    public class DetectProfilesGrid : WebGrid
    {
        /// <summary>
        /// The identifier passed to the WebGrid base by every constructor; the backslash is escaped
        /// in this literal.
        /// </summary>
        public const string PROFILE_NAME = "WebApp\\DetectProfilesGrid";

        /// <summary>
        /// Apart from cCheckBoxSelect, each name matches a column alias in the SELECT of
        /// DetectProfilesSelectResponse; values run from ProfileName = 0 up to cCheckBoxSelect = 8.
        /// </summary>
        public enum ColumnIds
        {
            ProfileName = 0,
            DefaultProfile,
            DetectPeriod,
            HwDetectMethod,
            HwUpdateObjects,
            SwDetectMethod,
            SwIsFull,
            SwUpdateInstHist,
            cCheckBoxSelect
        }

        #region ctors & main methods

        /// <summary>
        /// Columns are declared before LoadState runs.
        /// </summary>
        public DetectProfilesGrid()
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;

            DeclareColumns();
            LoadState();
        }

        /// <summary>
        /// additionalData is ignored; this overload exists only to chain to the parameterless
        /// constructor.
        /// </summary>
        public DetectProfilesGrid(Dictionary<string, string> additionalData) : this()
        {
        }

        #endregion

        /// <summary>
        /// Always true for this grid.
        /// </summary>
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default layout comes from a localized state string resource rather than from stored
        /// user state.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_DetectProfiles_StateString));
        }

        /// <summary>
        /// Executes the query before returning, unlike GetSelCallRes below.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse resp = new DetectProfilesSelectResponse(this, ctx);
            resp.Execute();

            return resp;
        }

        /// <summary>
        /// Returns the response without executing it, so the caller must run it.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new DetectProfilesSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// A null model returns null. Any callback other than exactly "select" (case-sensitive)
        /// also leaves resp null, so null is returned.
        /// </summary>
        public async override Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new DetectProfilesSelectResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }

        public override void DeclareColumns()
        {
            // The selection checkbox is added first; it cannot be filtered, is centred and is
            // marked permanent.
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect,
                          ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);
            // Every data column is sortable and left-aligned, and each SqlDbType follows the SQL
            // column it reads: method names are NVarChar and the yes/no flags are Bit.
            AddDbColumn<ColumnIds>(caption: Localization.Name, id: ColumnIds.ProfileName, type: SqlDbType.NVarChar,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(caption: Localization.Default, id: ColumnIds.DefaultProfile, type: SqlDbType.Bit,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(caption: Localization.DetectPeriodDays, id: ColumnIds.DetectPeriod, type: SqlDbType.Int,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(caption: Localization.HwDetectMethod, id: ColumnIds.HwDetectMethod, type: SqlDbType.NVarChar,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(caption: Localization.UpdateObjectsShort, id: ColumnIds.HwUpdateObjects, type: SqlDbType.Bit,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(caption: Localization.SwDetectMethod, id: ColumnIds.SwDetectMethod, type: SqlDbType.NVarChar,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(caption: Localization.FullSwDetect, id: ColumnIds.SwIsFull, type: SqlDbType.Bit,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn<ColumnIds>(caption: Localization.UpdateInstalationsShort, id: ColumnIds.SwUpdateInstHist, type: SqlDbType.Bit,
                                    flags: ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // Adds the profile id that the query selects as dp.id, declared separately from the
            // captioned columns.
            AddDataColumn("id", true);

        }

        public override string DefaultSortExpression()
        {
            // Yields "ProfileName ASC", which names a column the query returns.
            return ColumnIds.ProfileName.ToString() + " ASC";
        }


        /// <summary>
        /// Nested so it can take the concrete grid type; both constructors only pass their
        /// arguments to the base.
        /// </summary>
        public class DetectProfilesSelectResponse : SelectCallbackResponse
        {
            public DetectProfilesSelectResponse(DetectProfilesGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }
            public DetectProfilesSelectResponse(CallbackModel model, DetectProfilesGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            protected override void FormatQuery()
            {
                // Left joins keep profiles whose HwMethodId or SwMethodId is null or has no
                // matching row; their method name then comes back NULL. The query has no WHERE or
                // ORDER BY.
                _query = @"SELECT dp.id, dp.ProfileName, dp.DefaultProfile, dp.DetectPeriod, hwMethod.Name as HwDetectMethod, dp.HwUpdateObjects, swMethod.Name as SwDetectMethod, dp.SwIsFull, dp.SwUpdateInstHist
FROM DetectProfile dp
left join DetectMethod hwMethod on hwMethod.id = dp.HwMethodId
left join DetectMethod swMethod on swMethod.id = dp.SwMethodId";
            }
        }
    }

}
