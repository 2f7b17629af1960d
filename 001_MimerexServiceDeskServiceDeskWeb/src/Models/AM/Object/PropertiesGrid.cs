/*
 * Shows the properties of one node in a grid whose saved layout is keyed by PROFILE_NAME. Each
 * constructor sets display options and NodeId, declares the columns and then loads state.
 * LoadDefaultState builds a state text holding two fixed views plus one view per category read
 * from the database. Rows come from PropertiesSelectResponse, which builds a SQL query for NodeId
 * whose rows and editability depend on the current person's admin status and kind rights.
 * CustomViewParameters turns each row's flags into at most one State icon, following the same
 * cases as StateOrder in that query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Dapper;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object
{
    public class PropertiesGrid : WebGrid
    {
        /// <summary>
        /// State key passed to the base grid by all three constructors.
        /// </summary>
        public const string PROFILE_NAME = "Console\\CEpPropView.State";
        public int NodeId { get; set; }

        /// <summary>
        /// NodeId stays 0 here unless it is set later through the property.
        /// </summary>
        public PropertiesGrid() : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            ProfileType = GridProfileType.AM;

            // Columns are declared before LoadState in every constructor, so the column list
            // exists when state is applied.
            DeclareColumns();

            //init state
            LoadState();
        }

        public PropertiesGrid(int nodeId)
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            NodeId = nodeId;
            ProfileType = GridProfileType.AM;
            DeclareColumns();

            //init state
            LoadState();
        }

        /// <summary>
        /// Reads NodeId back from the key that InitialSelect writes. A missing key leaves NodeId at
        /// 0, a non-numeric value makes int.Parse throw FormatException, and a null dictionary
        /// throws on ContainsKey.
        /// </summary>
        public PropertiesGrid(Dictionary<string, string> additionalData)
            : base(PROFILE_NAME)
        {
            AllowHighlight = true;
            AllowClickToUrl = true;
            if (additionalData.ContainsKey("NodeId"))
            {
                NodeId = int.Parse(additionalData["NodeId"]);
            }
            ProfileType = GridProfileType.AM;
            DeclareColumns();
            //init state
            LoadState();
        }

        public override bool EmptyInitialSelect()
        {
            return true;
        }

        /// <summary>
        /// The default state text goes through GetStateString before loading, with null as the
        /// second LoadState argument.
        /// </summary>
        public override void LoadDefaultState()
        {
            LoadState(GetStateString(GetDefaultStateString()), null);
        }

        /// <summary>
        /// Builds the default state: a grid control with the tree hidden, then the all-kinds view,
        /// the custom view and the category views. In this text, /q wraps each attribute value and
        /// a doubled slash stands for a literal slash, which is why GetCategoryViews doubles
        /// slashes in names. Column ids come from ColumnIds, so State is written as ColumnId 7 and
        /// LocalizedName as 0.
        /// </summary>
        private string GetDefaultStateString()
        {
            string defaultView = "<View View=/q" + Localization.AllKinds + "/q ViewTemplateId=/q-1/q><Column ColumnId=/q" + (int)ColumnIds.State + "/q Visible=/q1/q Width=/q28/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.LocalizedName + "/q Visible=/q1/q Width=/q145/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.Value + "/q Visible=/q1/q Width=/q224/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.NodeName + "/q Visible=/q1/q Width=/q136/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.Inheritable + "/q Visible=/q1/q Width=/q134/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.Category + "/q Visible=/q1/q Width=/q248/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.NameOrder + "/q Visible=/q1/q Width=/q100/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.iOrder + "/q Visible=/q1/q Width=/q100/q//><//View>";

            // The second fixed view is named from Localization.Custom, marked Filter 1, uses
            // narrower columns and adds a filter on the NodeName column.
            string defaultViewSystemObjects = "<View View=/q" + Localization.Custom + "/q ViewTemplateId=/q-1/q Filter=/q1/q><Column ColumnId=/q" + (int)ColumnIds.State + "/q Visible=/q1/q Width=/q28/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.LocalizedName + "/q Visible=/q1/q Width=/q100/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.Value + "/q Visible=/q1/q Width=/q100/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.NodeName + "/q Filter=/q&quot/;&quot/;/q Visible=/q1/q Width=/q100/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.Inheritable + "/q Visible=/q1/q Width=/q100/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.Category + "/q Visible=/q1/q Width=/q248/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.NameOrder + "/q Visible=/q1/q Width=/q100/q//>" +
                    "<Column ColumnId=/q" + (int)ColumnIds.iOrder + "/q Visible=/q1/q Width=/q100/q//><//View>";

            // If GetCategoryViews fails, it contributes an empty string, and the state still holds
            // both fixed views.
            return "#cpp:<State>" +
                        "<GridCtrl TreeVisible=/q0/q TreeWidth=/q0,19667/q AutoRefresh=/q0/q AutoRefreshPeriod=/q30/q FindFlags=/q1/q>" +
                            "<Tree Tree=/qBasic tree/q TreeTemplateId=/q0/q Selected=/q1/q//>" + defaultView + defaultViewSystemObjects + GetCategoryViews() +
                        "<//GridCtrl>" +
                   "<//State>;";
        }

        /// <summary>
        /// Produces one view per child of the node with class id 4. Each view filters the Category
        /// column to that child's name. The children are ordered by the value of their kind 34
        /// property, and the left join keeps children that have no such property.
        /// </summary>
        private string GetCategoryViews()
        {
            try
            {
                using (ScopeInfo scope = ConnectionScope.Get())
                {
                    // FOR XML PATH returns each name XML-encoded (& becomes &amp;) so it can sit
                    // inside the markup. If more than one node has class id 4, the scalar subquery
                    // raises an error, and the catch returns an empty string.
                    string query = @"select cast((select n.txtName AS [text()] for xml path('')) as nvarchar(MAX)) as viewName
from tblNode n 
left join tblProperty p on p.lintNodeId = n.intNodeId and p.lintKindId = 34 
where n.lintParentId = (select intNodeId from tblNode where lintClassId = 4)
order by p.txtValue";

                    var views = scope.Connection.Query<string>(query, new { personId = PersonPrincipal.CurrentPersonId }, scope.Transaction);

                    return string.Join("", views.Select((viewName) =>
                    {
                        // A null name becomes an empty view name. Slashes are doubled to match the
                        // escaping of the state text, and the escaped name also becomes the
                        // Category column filter.
                        viewName = (viewName ?? string.Empty).Replace("/", "//");
                        return "<View View=/q" + viewName + "/q ViewTemplateId=/q-1/q Filter=/q1/q><Column ColumnId=/q" + (int)ColumnIds.State + "/q Visible=/q1/q Width=/q28/q//>" +
                               "<Column ColumnId=/q" + (int)ColumnIds.LocalizedName + "/q Visible=/q1/q Width=/q100/q//>" +
                               "<Column ColumnId=/q" + (int)ColumnIds.Value + "/q Visible=/q1/q Width=/q100/q//>" +
                               "<Column ColumnId=/q" + (int)ColumnIds.NodeName + "/q Visible=/q1/q Width=/q100/q//>" +
                               "<Column ColumnId=/q" + (int)ColumnIds.Inheritable + "/q Visible=/q1/q Width=/q100/q//>" +
                               "<Column ColumnId=/q" + (int)ColumnIds.Category + "/q Visible=/q1/q Width=/q248/q Filter=/q" + viewName + "/q//>" +
                               "<Column ColumnId=/q" + (int)ColumnIds.NameOrder + "/q Visible=/q1/q Width=/q100/q//>" +
                               "<Column ColumnId=/q" + (int)ColumnIds.iOrder + "/q Visible=/q1/q Width=/q100/q//><//View>";
                    }));
                }
            }
            catch (Exception)
            {
                // Any failure, such as a query or connection error, yields no category views
                // instead of breaking the default state.
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs the select at once, then stores NodeId in AdditionalParameters under the key that
        /// the dictionary constructor reads.
        /// </summary>
        public override SelectCallbackResponse InitialSelect(ControllerContext ctx)
        {
            PropertiesSelectResponse w = new PropertiesSelectResponse(this, ctx);
            w.Execute();
            w.AdditionalParameters["NodeId"] = NodeId.ToString();
            return w;
        }

        /// <summary>
        /// Unlike InitialSelect, this returns the response without executing it.
        /// </summary>
        public override SelectCallbackResponse GetSelCallRes(CallbackModel model, ControllerContext ctx)
        {
            return new PropertiesSelectResponse(model, this, ctx);
        }

        /// <summary>
        /// Only the select callback is handled. A null model or any other callback name returns
        /// null.
        /// </summary>
        public override async System.Threading.Tasks.Task<CallbackResponse> HandleCallbackAsync(CallbackModel model, ControllerContext ctx)
        {
            CallbackResponse res = null;

            if (model == null)
            {
                return null;
            }

            if (model.callback == "select")
            {
                res = new PropertiesSelectResponse(model, this, ctx);

                await res.ExecuteAsync();
            }

            return res;
        }

        /// <summary>
        /// For the State column, picks at most one icon per row, tested in this order. A
        /// ParentNodeId above 0 gives Link. A ParentNodeId of 0 with IsInSystemObject false,
        /// RequiredProp true and an empty Value gives the red Important icon. Otherwise, a row that
        /// is Detected or FromAD and has CanModify false gives Lock. These cases match StateOrder
        /// 3, 0 and 2 in the query, and each icon carries the row's State text as its third item.
        /// </summary>
        public override Dictionary<string, object> CustomViewParameters(string dbColumn, IDictionary<string, object> rowData, ControllerContext ctx)
        {
            UrlHelper urlHelper = new UrlHelper(ctx.RequestContext);
            if (dbColumn == "State")
            {
                Dictionary<string, object> parameters = new Dictionary<string, object>();
                List<Tuple<string, string, string>> icons = new List<Tuple<string, string, string>>();

                if (Convert.ToInt32(rowData["ParentNodeId"]) > 0)
                {
                    icons.Add(new Tuple<string, string, string>("Link", "object__detail__grid-icon", Convert.ToString(rowData["State"])));
                }
                else if (Convert.ToInt32(rowData["ParentNodeId"]) == 0 && !Convert.ToBoolean(rowData["IsInSystemObject"]) && Convert.ToBoolean(rowData["RequiredProp"]) && string.IsNullOrEmpty(Convert.ToString(rowData["Value"])))
                {
                    icons.Add(new Tuple<string, string, string>("Important", "fabric-icon__red", Convert.ToString(rowData["State"])));
                }
                else
                {
                    if ((Convert.ToBoolean(rowData["Detected"]) || Convert.ToBoolean(rowData["FromAD"])))
                    {
                        if (!Convert.ToBoolean(rowData["CanModify"]))
                        {
                            icons.Add(new Tuple<string, string, string>("Lock", "object__detail__grid-icon", Convert.ToString(rowData["State"])));
                        }
                    }
                }

                // maxImagesCount of 1 matches the single icon chosen above.
                parameters.Add("maxImagesCount", 1);
                parameters.Add("icons", icons);
                return parameters;
            }

            return base.CustomViewParameters(dbColumn, rowData, ctx);
        }

        /// <summary>
        /// Registers the visible columns, then hidden data columns whose names match aliases in the
        /// select query; CustomViewParameters reads several of them.
        /// </summary>
        public override void DeclareColumns()
        {
            ColumnDefinition def = AddColumn(Localization.State, "State", SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/FabricIconStringCell.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfAlignLeft, false, false);
            def.Index = (int)ColumnIds.State;
            // The State column sorts on the numeric StateOrder rather than the localized text. The
            // next assignment replaces the flags given to AddColumn, dropping gccfAlignLeft and
            // adding gccfDontDisplayInCompactMode.
            def.OrderBy = "[StateOrder]";
            def.Flags = ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfDontDisplayInCompactMode;

            AddDbColumn<ColumnIds>(Localization.Property, ColumnIds.LocalizedName, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Value, ColumnIds.Value, SqlDbType.NVarChar, "~/Views/Shared/Grid/Cells/NodePropertyValue.cshtml",
                ColumnDefinition.EGridListHeaderDataFlag.gccfSortable | ColumnDefinition.EGridListHeaderDataFlag.gccfEditValue);
            AddDbColumn<ColumnIds>(Localization.Object, ColumnIds.NodeName, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Inherit, ColumnIds.Inheritable, SqlDbType.Bit);
            AddDbColumn<ColumnIds>(Localization.Caterogy, ColumnIds.Category, SqlDbType.NVarChar);
            AddDbColumn<ColumnIds>(Localization.Order2, ColumnIds.iOrder, SqlDbType.Int);
            AddDbColumn<ColumnIds>(Localization.ObjectNameOrder, ColumnIds.NameOrder, SqlDbType.Int);
            AddDataColumn("PropertyId", true);
            AddDataColumn("NodeId", false);
            AddDataColumn("IconId", false);
            AddDataColumn("iOrder", false);
            AddDataColumn("ParentNodeId", false);
            AddDataColumn("FromAD", false);
            AddDataColumn("AutoUpdate", false);
            AddDataColumn("KindId", false);
            AddDataColumn("Detected", false);
            AddDataColumn("CanModify", false);
            AddDataColumn("KindDataTypeId", false);
            AddDataColumn("Computer", false);
            AddDataColumn("NodeIdValue", false);
            AddDataColumn("KindCode", false);
            AddDataColumn("SelectOnly", false);
            AddDataColumn("GlobalScope", false);
            AddDataColumn("ValueKindId", false);
            AddDataColumn("Name", false);
            AddDataColumn("StateOrder", false);
            AddDataColumn("RequiredProp", false);
            AddDataColumn("MandatoryForAll", false);
            AddDataColumn("IsInSystemObject", false);
        }

        public override string DefaultSortExpression()
        {
            return "[iOrder] ASC";
        }

        /// <summary>
        /// Values run from 0 to 7 in declaration order and are used both as the column Index and as
        /// the ColumnId numbers in the state text, so Value is 1 and State is 7.
        /// </summary>
        public enum ColumnIds
        {
            LocalizedName = 0,
            Value,
            NodeName,
            Inheritable,
            NameOrder,
            iOrder,
            Category,
            State
        }

        public class PropertiesSelectResponse : SelectCallbackResponse
        {
            public PropertiesSelectResponse(PropertiesGrid grid, ControllerContext ctx) : base(grid, ctx) { }

            public PropertiesSelectResponse(CallbackModel model, PropertiesGrid grid, ControllerContext ctx) : base(model, grid, ctx) { }

            /// <summary>
            /// Builds the property query for the grid's NodeId. Value shows the referenced node's
            /// name when NodeIdValue points to one, and the raw text otherwise. Category joins the
            /// names of property categories holding the same kind, then strips the leading ", "
            /// with substring from position 3. For example, Hardware and Network give ", Hardware,
            /// Network", which displays as "Hardware, Network". For properties that are not
            /// inherited, the tString text is appended, and the result is capped at 1000
            /// characters.
            /// </summary>
            protected override void FormatQuery()
            {
                var nodeId = (_grid as PropertiesGrid).NodeId;
                bool isAdmin = PersonPrincipal.CurrentPerson.IsAMAdmin();
                bool hasAMRight = isAdmin || Mimerex.API.AM.ObjectRight.CheckForUser(PersonPrincipal.CurrentPersonId, nodeId, Mimerex.API.AM.Model.ObjectRight.Right.Modify);
                bool amRightEnabled = Mimerex.API.AM.ObjectRight.Enabled();
                // A property is editable only when its vPropertyFromAD row allows modification,
                // the kind is not detected for the class or the node does not auto-update, no
                // scanner lockout applies, and the property is not inherited. Because pd is a left
                // join, a property without a vPropertyFromAD row fails bCanModify=1 and gets 0.
                string editCondition = "case when (pd.bCanModify=1 and (dk.liClassId is null or n.bolAutoUpdate=0) and sl.ClassId is null and pk.lintParentNodeId is null)";
                string closing = " then 1 else 0 end";

                // For a non-admin with object rights enabled but no Modify right, CanModify
                // becomes cast(0 as bit) on every row. Otherwise, including when object rights are
                // disabled, the rule also needs a role of the person with CanModify = 1 on the
                // kind, for the node's class or with no class.
                if(!isAdmin)
                {
                    if(amRightEnabled && !hasAMRight)
                    {
                        editCondition = "0";
                        closing = string.Empty;
                    }
                    else
                    {
                        editCondition += @" and exists(
                            SELECT TP.lintNodeId
                            FROM vPropertyKindInherited AS TP
                            INNER JOIN tblKind AS TK ON TK.intKindId=TP.lintKindId
                            LEFT JOIN vPropertyKind AS PK ON TP.intPropertyId = PK.intPropertyId
                            join tblNode n on n.intNodeId=TP.lintNodeId
                            join (
                                select
                                    kr.KindId,
                                    kr.ClassId,
                                    CanModify
                                from KindRight kr 
                                    join tRolePerson rp on rp.liRolePersonRoleId=kr.RoleId and rp.liRolePersonPersonId=@personId
                                group by kr.KindId,kr.ClassId, CanModify
                                ) kr on kr.KindId=TK.intKindId and (kr.ClassId is null or kr.ClassId=n.lintClassId)
                            WHERE (PK.bCanModify = 1 AND TP.lintParentNodeId IS NULL) AND TP.lintNodeId=@nodeId AND kr.CanModify = 1 AND TP.intPropertyId = pd.intPropertyId)";
                    }
                }

                // Fills in the node id, the edit rule, its closing and, for non-admins only, a
                // join keeping kinds where a role of the person has CanRead = 1 for the node's
                // class or no class. With the default rule, {1}{2} becomes cast(case when (...)
                // then 1 else 0 end as bit). DISTINCT collapses duplicate rows that the rights
                // joins can add. StateOrder is 3 for inherited properties, 0 for required ones
                // with no value, 2 for detected or AD values made read-only by detection, and 1
                // otherwise. The outer select turns it into the localized State text.
                _query = string.Format(@"select *,
    (select String from StringLoc where StringId = (case when (StateOrder = 0 and IsInSystemObject != 1) then 95
                                                         when StateOrder = 2 then 94
                                                         when StateOrder = 3 then 93
                                                         else 0
                                                    end) and LocaleId = @localeId) State
    from (
        select distinct
        {0} NodeId, 
        pk.intPropertyId PropertyId,
        pk.lintKindId KindId,
        k.txtName Name,	
        k.LocalizedName,	
        pk.bolInheritable Inheritable,
        case when pk.lintParentNodeId is null and isnull(pk.intNameOrder,0)>0 then pk.intNameOrder else null  end NameOrder,
        pk.lintParentNodeId ParentNodeId,
        pk.NodeIdValue NodeIdValue,
        k.lintIconId IconId,
        k.intOrder [iOrder],
        k.KindDataTypeId,
        k.bolGlobalScope GlobalScope,
        k.intKindCode KindCode,
        k.bSelectOnly SelectOnly,
        k.lintValueKindId ValueKindId, 
        ISNULL(nVal.txtName, pk.txtValue) Value,
        np.txtName NodeName,
        cast(pd.bFromAD as bit) FromAD,
        n.bolAutoUpdate AutoUpdate,
        n.lintClassId ClassId,
        cast(case when dk.liClassId is not null or sl.ClassId is not null then 1 else 0 end as bit) Detected,
        tc.bComputer Computer,
        cast({1}{2} as bit) CanModify,
        substring(
                isnull(
                    (
                        select ', ' + Cat.txtName AS [text()]
                        from tblNode Cat
                        join tblProperty p ON p.lintNodeId=Cat.intNodeId AND p.lintKindId=pk.lintKindId
                        where Cat.IsPropertyCategory = 1 and Cat.lintClassId != 4
                        For XML PATH (''), TYPE).value('.', 'nvarchar(MAX)'
                    ), ''
                ) + case when np.txtName is null then ', ' + ts.mString else '' end
            , 3, 1000) Category,
        case 
            when pk.lintParentNodeId > 0 then 3
            when pk.lintParentNodeId is null and (tk.RequiredForAllClasses = 1 or rck.KindId is not null) and (ISNULL(nVal.txtName, pk.txtValue) is null) then 0
            when (dk.liClassId is not null or pd.bFromAD = 1) and ((case when pd.bCanModify=1 and (dk.liClassId is null or n.bolAutoUpdate=0) then 1 else 0 end) = 0) then 2
            else 1
        end StateOrder,
        cast(case when (n.IsDiscarded = 0 and (tk.RequiredForAllClasses = 1 or rck.KindId is not null)) then 1 else 0 end as bit) RequiredProp,
        tk.RequiredForAllClasses MandatoryForAll,
        cast(case when rck.KindId is not null then 1 else 0 end as bit) Mandatory,
        n.IsHidden as IsInSystemObject
        from vPropertyKindInherited pk
        join vKindLoc k on k.intKindId=pk.lintKindId and KindLocaleId = @localeId
        join tblKind tk on tk.intKindId=pk.lintKindId
        join tblNode n on n.intNodeId=pk.lintNodeId
        left join tblNode np on np.intNodeId=pk.lintParentNodeId
        left join vPropertyFromAD pd on pd.intNodeId=pk.lintNodeId and pd.intPropertyId=pk.intPropertyId
        left join tDetectedClassKind dk on dk.liClassId=n.lintClassId and dk.liKindId=pk.lintKindId
        left join (
            select
                spl.ClassId,
                spl.LockedKindId,
                p.lintNodeId
            from ScannerPropertyLockout spl
                join tblProperty p on p.lintKindId=spl.LockingKindId and isnull(p.txtValue,'')!=''
        ) sl on sl.ClassId=n.lintClassId and sl.LockedKindId=k.intKindId and sl.lintNodeId=n.intNodeId
        left join tString ts ON ts.iStringId = 59
        left join tblClass tc ON tc.intClassId = n.lintClassId
        left join tblNode nVal on nVal.intNodeId = pk.NodeIdValue
        left join RequiredClassKind rck on rck.KindId = pk.lintKindId and rck.ClassId = n.lintClassId
        {3}
    
        where pk.lintNodeId=@nodeId
    ) tbl", nodeId, editCondition, closing,
                !isAdmin ? @"join (
                select
                    kr.KindId,
                    kr.ClassId
                from KindRight kr 
                    join tRolePerson rp on rp.liRolePersonRoleId=kr.RoleId and rp.liRolePersonPersonId=@personId
                group by kr.KindId,kr.ClassId, kr.CanRead
                having max(kr.CanRead)=1
            ) kr on kr.KindId=pk.lintKindId and (kr.ClassId is null or kr.ClassId=n.lintClassId)
        " : string.Empty);
                _whereParameters.Add("personId", PersonPrincipal.CurrentPersonId, DbType.Int32);
                _whereParameters.Add("nodeId", nodeId, DbType.Int32);
                // localeId selects both the kind names from vKindLoc and the State text from
                // StringLoc.
                _whereParameters.Add("localeId", PersonPrincipal.CurrentPerson.LocaleId(), DbType.Int32);
            }
        }
    }
}
