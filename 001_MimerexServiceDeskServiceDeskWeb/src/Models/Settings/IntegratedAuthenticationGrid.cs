using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Web;
using System.Web.Mvc;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System.Net;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings
{
    /// <summary>
    /// Grid of IP ranges allowed to sign in with integrated authentication; administrators only.
    /// </summary>
    [Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes.AccessAuthorize(Roles = "Administrator")]
    public class IntegratedAuthenticationGrid : WebGrid
    {


        #region Public const
        /// <summary>
        /// Webová konstanta pro nastavení pod kterým názvem profilu se mají data v databázi ukládat/načítat.
        /// </summary>
        public const string PROFILE_NAME = "WA\\IntegratedAuthenticationList";
        #endregion

        #region Public enums
        public enum ColumnIds
        {
            FromIP,
            ToIP,
            cCheckBoxSelect,
        }
        #endregion

        #region Public grid constructors
        /// <summary>
        /// additionalData is not read; this overload lets the grid be built the same way as grids
        /// that take callback data.
        /// </summary>
        public IntegratedAuthenticationGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            ShowViews = false;
            DeclareColumns();
            LoadState();
        }

        public IntegratedAuthenticationGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            ShowViews = false;
            DeclareColumns();
            LoadState();
        }
        #endregion

        #region Public grid methods
        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// Pokud do konstruktoru předáme jako první parametr prázdný string, tato metoda
        /// nám s vygenerováním výchozího stavu gridu pomáhá (převážně pro obecné použití na celé stránce).
        /// </summary>
        public override void LoadDefaultState()
        {
            // NOTE: Setting Grid defautlt state. Because we can find default grid state redistered chanels in standard
            // database 'Sys.sys_WebGridState', we need to manually set grid state. This string should be handled in
            // method before SendQueryAsync (must override this method in grids) and should be generated dynamicly. For
            // now, this process is not automated and should be handled manually for every grid.
            LoadState(GetStateString(Localization.Admin_IntegratedAuthentication_StateString));
        }

        public override void DeclareColumns()
        {
            
            AddCheckboxColumn(ColumnIds.cCheckBoxSelect,
                ColumnDefinition.EGridListHeaderDataFlag.gccfNoFilter | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignCenter | ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox);

            AddDbColumn(Localization.From, ColumnIds.FromIP, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // The ToIP column header uses the Localization.ToDate2 string.
            AddDbColumn(Localization.ToDate2, ColumnIds.ToIP, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/StringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable
                | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            AddDataColumn("id", false);
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            if (dbColumn == "FromIP")
                return new Dictionary<string, object>() { { "value", ConvertIP(rowData["FromIP"]) } };
            if (dbColumn == "ToIP")
                return new Dictionary<string, object>() { { "value", ConvertIP(rowData["ToIP"]) } };
            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// The database holds an address as a signed 32-bit number, highest octet first. The
        /// little-endian bytes from BitConverter are reversed into network order; for example
        /// 3232235777 becomes the int -1062731519 and shows as 192.168.1.1. The int cast wraps
        /// values above int.MaxValue instead of throwing.
        /// </summary>
        private static string ConvertIP(object ip)
        {
            return new IPAddress(BitConverter.GetBytes((int)long.Parse(ip.ToString())).Reverse().ToArray()).ToString();
        }

        public override string DefaultSortExpression()
        {
            return "FromIP asc";
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            SelectCallbackResponse resp = new IntegratedAuthenticationResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        /// <summary>
        /// Handles select callback.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new IntegratedAuthenticationResponse(model, this, ctx); // NOTE: handle select statement with specific settings.
        }

        /// <summary>
        /// Asynchronně zpracovává callback zaslaný z frontendové aplikace. Nutné pro práci s gridem.
        /// </summary>
        /// <param name="model">Model callbacku včetně informací od frontendu.</param>
        /// <param name="ctx">Kontext aktuálního controlleru s dodatečnými informacemi.</param>
        /// <returns>Vrací callback responsi, která se zpracovává na frontendu.</returns>
        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse resp = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                resp = new IntegratedAuthenticationResponse(model, this, ctx);
                await resp.ExecuteAsync();
            }

            return resp;
        }
        #endregion

    }
    public class IntegratedAuthenticationResponse : SelectCallbackResponse
    {
        public IntegratedAuthenticationResponse(IntegratedAuthenticationGrid grid, ControllerContext ctx) : base(grid, ctx)
        {
        }

        public IntegratedAuthenticationResponse(CallbackModel model, IntegratedAuthenticationGrid grid, ControllerContext ctx) : base(model, grid, ctx)
        {
        }

        protected override void FormatQuery()
        {
            // Loads every range with no filter; paging and sorting come from the base response.
            _query = @"select id, FromIP, ToIP from IntegratedAuthIpRange";
        }
    }
}
