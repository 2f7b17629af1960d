/*
 * Lists custom applications in an admin grid with two icon columns, State and Type. Both
 * constructors declare the columns and then load state. Every select, whether the initial one or a
 * "select" callback, goes through ApplicationsSelectResponse. Its FormatQuery builds one SQL
 * statement that rolls up each application's scripts. CustomViewParameters then turns each row's
 * IsEnabled, IsCompilable, Warning and IsCertified values into icon lists for the
 * FabricIconStringCell view, using the same order of checks as the SQL text for State.
 */
using System.Collections.Generic;
using System.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Attributes;
using System.Web;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using System.Web.Mvc;
using System;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Admin.Applications
{
    /// <summary>
    /// Access to the grid is limited to the two roles named in this attribute.
    /// </summary>
    [AccessAuthorize(Roles = "CustomApplicationsManager, Administrator")]
    public class ApplicationsGrid : WebGrid
    {

        /// <summary>
        /// Profile name that both constructors hand to WebGrid.
        /// </summary>
        public const string PROFILE_NAME = "Admin\\CustomApplicationsList";

        /// <summary>
        /// These names serve as column identifiers and match the aliases in the select query;
        /// DefaultSortExpression builds "[Name] ASC" from Name.
        /// </summary>
        public enum ColumnIds
        {
            id, Name, Description, IsEnabled, IsCompilable, State, Type
        }

        public ApplicationsGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;

            DeclareColumns();
            LoadState();
        }

        public ApplicationsGrid(Dictionary<string, string> additionalData) : base(PROFILE_NAME)
        {            
            AllowHighlight = true;

            DeclareColumns();
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default state comes from a localized resource string rather than from a literal.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(Localization.Admin_Applications_StateString));
        }

        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            // The initial select runs synchronously here and is returned already executed, while
            // GetSelCallRes returns a response its caller still has to execute.
            var resp = new ApplicationsSelectResponse(this, ctx);
            resp.Execute();
            return resp;
        }

        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new ApplicationsSelectResponse(model, this, ctx);
        }

        public override async Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            // Stays null, and null is returned, when the model is null or its callback is anything
            // other than "select".
            CallbackResponse resp = null;
            if (model != null)
            {
                if (model.callback == "select")
                {
                    resp = new ApplicationsSelectResponse(model, this, ctx);
                    await resp.ExecuteAsync();
                }
            }
            return resp;
        }       

        public override void DeclareColumns()
        {
            #region Columns             

            // State and Type come first and render through the icon cell view; the query supplies
            // their text, and CustomViewParameters supplies their icons.
            AddDbColumn(Localization.State, ColumnIds.State, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Type, ColumnIds.Type, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml", ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);

            // basic columns
            AddDbColumn(Localization.Name, ColumnIds.Name, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            AddDbColumn(Localization.Description, ColumnIds.Description, SqlDbType.NVarChar, null, ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft);
            
            // data columns
            AddDataColumn("id", isKey: true);
            AddDataColumn("IsEnabled", isKey: false);
            AddDataColumn("IsCompilable", isKey: false);
            AddDataColumn("Warning", isKey: false);
            AddDataColumn("IsCertified", isKey: false);

            #endregion
        }

        public override string DefaultSortExpression()
        {
            return "[" + ColumnIds.Name.ToString() + "] ASC";
        }

        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            switch (dbColumn)
            {
                case "State" :
                    Dictionary<string, object> openValues = new Dictionary<string, object>();
                    List<Tuple<string, string, string>> stateIcons = new List<Tuple<string, string, string>>();

                    bool isEnabled = (bool)rowData["IsEnabled"];
                    // The query returns IsCompilable and Warning as tinyint, so they go through
                    // Convert.ToBoolean; unboxing a byte straight to bool would throw. IsCertified
                    // is cast to bit in SQL, so a direct cast works for it below.
                    bool isCompilable = Convert.ToBoolean(rowData["IsCompilable"]);
                    bool warning = Convert.ToBoolean(rowData["Warning"]);                    
                    
                    // At most one icon is added, with the same order as the SQL CASE: disabled
                    // first, then compile failure, then warnings. An enabled application with no
                    // problems gets none. For example, enabled with IsCompilable 0 and Warning 1
                    // shows only the compile-error icon.
                    if (!isEnabled) stateIcons.Add(new Tuple<string, string, string>("Blocked", "icon-red", Localization.ApplicationIsDisabled));                    
                    else if (!isCompilable) stateIcons.Add(new Tuple<string, string, string>("StatusErrorFull", "icon-red", Localization.SomeScriptsCantBeCompiled));                    
                    else if (warning) stateIcons.Add(new Tuple<string, string, string>("WarningSolid", "icon-darkYellow", Localization.ApplicationHasWarnings));


                    // This condition matches the one that added an icon, so text is shown exactly
                    // when there is an icon, which means for every state except plain enabled.
                    openValues.Add("showText", !isEnabled || !isCompilable || warning);
                    openValues.Add("icons", stateIcons);

                    return openValues;

                case "Type":
                    Dictionary<string, object> openValues_ = new Dictionary<string, object>();
                    List<Tuple<string, string, string>> typeIcons = new List<Tuple<string, string, string>>();

                    // Type always gets exactly one icon with its text shown: a green shield when
                    // any script carries a code signature, otherwise the custom module icon.
                    if ((bool)rowData["IsCertified"])
                        typeIcons.Add(new Tuple<string, string, string>("Shield", "fabric-icon__green", Localization.Certified));
                    else
                        typeIcons.Add(new Tuple<string, string, string>("WebAppBuilderModule", string.Empty, Localization.Custom));

                    openValues_.Add("showText", true);
                    openValues_.Add("icons", typeIcons);

                    return openValues_;


                default: return base.CustomViewParameters(dbColumn, rowData, ctx);
            }
        }


        public class ApplicationsSelectResponse : SelectCallbackResponse
        {
            public ApplicationsSelectResponse(ApplicationsGrid grid, ControllerContext ctx) : base(grid, ctx)
            {
            }

            public ApplicationsSelectResponse(CallbackModel model, ApplicationsGrid grid, ControllerContext ctx) : base(model, grid, ctx)
            {
            }

            /// <summary>
            /// Doubles single quotes so a localized text can sit inside a SQL string literal, so
            /// it's becomes it''s; null becomes an empty literal.
            /// </summary>
            private static string SqlText(string text)
            {
                return (text ?? string.Empty).Replace("'", "''");
            }

            /// <summary>
            /// Only assigns _query. The State CASE tests compile failure before warnings, so an
            /// enabled app with both problems reads as not compilable, and anything not enabled
            /// falls through to the disabled text.
            /// </summary>
            protected override void FormatQuery()
            {
                // Derived table B groups scripts by application. IsCompilable is the minimum flag,
                // so one failing script makes it 0, and Warning is the maximum, so one warning
                // makes it 1. IsCertified is 1 when any script has a non-empty Codesign. An
                // application with no scripts joins one row of nulls, which gives IsCompilable 1,
                // Warning 0 and IsCertified 0.
                _query = @"
select 
A2.id,
A2.Description,
A2.Name,
A2.IsEnabled,
B.IsCompilable,
case
when A2.IsEnabled = 1 and B.IsCompilable = 1 and B.Warning = 0 then '" + SqlText(Localization.Enabled) + @"'
when A2.IsEnabled = 1 and B.IsCompilable = 0 then '" + SqlText(Localization.SomeScriptsCantBeCompiled) + @"'
when A2.IsEnabled = 1 and B.Warning = 1 then '" + SqlText(Localization.ApplicationHasWarnings) + @"'
else '" + SqlText(Localization.ApplicationIsDisabled) + @"'
end State,
[Type] = case
when B.IsCertified = 0 then '" + SqlText(Localization.Custom) + @"'
else '" + SqlText(Localization.Certified) + @"'
end,
B.IsCertified,
B.Warning
from Apps.App A2 
left join 
(select A.id, ISNUll(min(cast(S.IsCompilable as tinyint)),1) IsCompilable,
cast(ISNULL(max(ISNULL(LEN(S.Codesign), 0)), 0) as bit) IsCertified,
ISNUll(max(cast(S.Warning as tinyint)),0) Warning
from Apps.App A 
left join Apps.Script S on A.id = S.AppId
group by A.id) B on A2.id = B.id
";
            }

        }


    }
}
