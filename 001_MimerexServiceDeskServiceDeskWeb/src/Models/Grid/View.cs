/*
 * Holds one grid view: its columns, their sort and filter state, pinning flags, and an optional
 * link to a shared view stored in the database. A view is built from an XML state string, a client
 * callback model, a shared view record or a saved profile node, and each of these resolves columns
 * against the owning grid's column definitions. SaveState writes the view back to a "View" XML
 * element, and UpdateSharedViewValue and ChangeToSharedView store that element as shared view
 * settings. Methods that change shared views write through a connection scope inside a transaction
 * and then clear two cache entries. SortExpression turns the columns' sort state into an SQL ORDER
 * BY list.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Xml;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid
{
   public class View
   {
      /// <summary>
      /// Owning grid, used to look up column definitions, check that new view ids are unique and
      /// build profile values; NonSerialized keeps it out of binary serialization.
      /// </summary>
      [NonSerialized]
      WebGrid _grid;

      /// <summary>
      /// Position among the grid's views; constructors set it to -1 for a view that is unpinned
      /// while ShowUnpinned is false.
      /// </summary>
      public int Index { get; set; }

      public string Name { get; set; }

      public Guid ViewId { get; set; }

      public List<Column> Columns { get; private set; }

      public bool FilterActive { get; set; }

      public bool RelationsBrowsing { get; set; }

      public bool UnreadTicketsCount { get; set; }

      public int? UnreadTicketsCountCached { get; set; }

      public bool Unpinned { get; set; }

      /// <summary>
      /// Id of SharedView from DB if the view is shared
      /// </summary>
      public int SharedViewId { get; set; }

      /// <summary>
      /// Zero for a personal view, as set by ChangeToPersonalView.
      /// </summary>
      public int OwnerPersonId { get; set; }

      public string OwnerPersonName { get; set; }

      public bool ShowUnpinned { get; set; }

      /// <summary>
      /// Set by LoadValuesFromProfileNode when the XML had no parsable ViewId and a new one was
      /// generated; the shared-view constructor then writes the new id back to the database.
      /// </summary>
      bool _viewIdChanged = false;
      public bool Changed { get; set; }

      /// <summary>
      /// Cache keys removed by ClearSharedViewsCache after every database change to shared views.
      /// </summary>
      public static readonly string SharedViewsCacheId = "SharedViews";
      public static readonly string SharedViewsForUserCacheId = "SharedViewsForUser";

      /// <summary>
      /// Creates an empty view with no columns, not even the permanent checkbox columns, and leaves
      /// ViewId as Guid.Empty.
      /// </summary>
      public View(string name, WebGrid grid)
      {
         Name = name;
         FilterActive = false;
         Unpinned = false;
         ShowUnpinned = false;
         Columns = new List<Column>();
         _grid = grid;
      }

      /// <summary>
      /// Parses the grid state XML and loads the first "View" element whose Selected attribute is
      /// "1"; unlike the other constructors it does not add the permanent checkbox columns first.
      /// </summary>
      public View(WebGrid grid, string stateString)
      {
         Columns = new List<Column>();
         _grid = grid;

         XmlDocument doc = new XmlDocument();
         doc.LoadXml(WebGrid.GetStateString(stateString));


         // Elements with no Selected attribute count as not selected through the null-conditional
         // and the false fallback.
         XmlNode viewNode = doc.GetElementsByTagName("View").Cast<XmlNode>()
            .FirstOrDefault(o => o.Attributes["Selected"]?.Value.Equals("1") ?? false);

         LoadValuesFromProfileNode(viewNode);
      }

      /// <summary>
      /// Builds a view from client callback data. An existing id is kept, and if the grid already
      /// holds that view, UnreadTicketsCount and RelationsBrowsing are copied from it because the
      /// model does not carry them. A new view gets a fresh unique id and inherits
      /// RelationsBrowsing from the grid's active view.
      /// </summary>
      public View(CallbackModel model, WebGrid grid)
      {
         _grid = grid;
         Index = model.viewIndex;
         SharedViewId = model.sharedViewId;
         OwnerPersonId = model.sharedViewOwner;
         OwnerPersonName = model.sharedViewOwnerName;
         Name = model.viewName;
         if (model.viewId != Guid.Empty)
         {
            View view = grid.GetViewById(model.viewId);
            if (view != null)
            {
               this.ViewId = model.viewId;
               this.UnreadTicketsCount = view.UnreadTicketsCount;
               this.RelationsBrowsing = view.RelationsBrowsing;
            }
            else
            {
               this.ViewId = model.viewId;
            }
         }
         else
         {
            this.ViewId = GetNewGuid();
            this.RelationsBrowsing = grid?.ActiveView?.RelationsBrowsing ?? false;
            this.UnreadTicketsCount = false;
         }
         Columns = new List<Column>();
         FilterActive = model.filterActive;
         Unpinned = model.unpinned;
         ShowUnpinned = false;
         AddStaticColumns();
         // A null field list counts as empty; permanent checkbox fields are skipped because
         // AddStaticColumns already added them, and ids with no grid definition are dropped.
         foreach (CallbackModel.Field field in model.fields ?? new List<CallbackModel.Field>())
         {
            ColumnDefinition d = _grid.Columns.FirstOrDefault(d => d.Id == field.id);
            if (d != null && !d.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox))
            {
               Columns.Add(new Column(d, field));
            }
         }
         FilterActive = Columns.Any(c => !string.IsNullOrEmpty(c.Filter));
      }

      /// <summary>
      /// Builds a view from a shared view record. Its stored settings are loaded, and the view is
      /// then forced to Unpinned with ShowUnpinned false, so Index always ends up -1 here.
      /// </summary>
      public View(int index, SharedViewExtended sharedView, WebGrid grid)
      {
         // Must be set before GetSharedViewValue, which returns null unless SharedViewId is
         // non-zero.
         SharedViewId = sharedView.id;
         XmlNode sharedViewValue = GetSharedViewValue(sharedView);
         this.OwnerPersonId = sharedView.OwnerPersonId;
         this.OwnerPersonName = sharedView.OwnerPersonName;

         _grid = grid;
         Index = index;
         Columns = new List<Column>();
         RelationsBrowsing = WebGrid.GetBoolAttribute(sharedViewValue, "RelationsBrowsing", false);
         UnreadTicketsCount = WebGrid.GetBoolAttribute(sharedViewValue, "UnreadTicketsCount", false);
         AddStaticColumns();
         LoadValuesFromProfileNode(sharedViewValue);
         ShowUnpinned = false;
         Unpinned = true;
         // With the two values just assigned, this branch always runs.
         if (Unpinned && !ShowUnpinned)
         {
            Index = -1;
         }
         // Persists a newly generated ViewId into the shared settings so later loads of the same
         // shared view reuse that id.
         if(_viewIdChanged)
         {
            UpdateSharedViewValue();
         }
      }

      /// <summary>
      /// Builds a view from a saved profile node. For a shared view that is not removed, the
      /// database settings replace the node when loadSharedViewsFromDb is true, and the owner's
      /// name is looked up. A removed shared view becomes a personal view built from the profile
      /// node's own content.
      /// </summary>
      public View(int index, XmlNode profileNode, WebGrid grid, bool loadSharedViewsFromDb = true)
      {
         SharedViewId = WebGrid.GetIntAttribute(profileNode, "SharedViewId", 0);

         if (IsShared())
         {
            var sv = GetSharedView();
            if (!sv.Removed.HasValue)
            {
               if (loadSharedViewsFromDb)
               {
                  profileNode = GetSharedViewValue(sv);
               }
               this.OwnerPersonId = sv.OwnerPersonId;
               this.OwnerPersonName = Models.Database.tPerson.Get(this.OwnerPersonId).sPerson;
            }
            else
            {
               ChangeToPersonalView();
            }
         }
         // Read after the possible replacement above, so for a shared view these come from the
         // database settings.
         RelationsBrowsing = WebGrid.GetBoolAttribute(profileNode, "RelationsBrowsing", false);
         UnreadTicketsCount = WebGrid.GetBoolAttribute(profileNode, "UnreadTicketsCount", false);
         ShowUnpinned = false;
         _grid = grid;
         Columns = new List<Column>();
         Index = index;
         AddStaticColumns();
         LoadValuesFromProfileNode(profileNode);
         // Shared views loaded from the database are always pinned, overriding the Unpinned and
         // ShowUnpinned values just read from the node.
         if (IsShared() & loadSharedViewsFromDb)
         {
            ShowUnpinned = false;
            Unpinned = false;
         }
         if (Unpinned && !ShowUnpinned)
         {
            Index = -1;
         }
      }

      /// <summary>
      /// Reads the view's attributes and then its visible columns. A column node is matched first
      /// by its "Id" attribute, then by its "ColumnId" index, against columns already present (for
      /// example the static checkbox columns), so a column is never added twice. A new column is
      /// added only when the grid has a matching definition.
      /// </summary>
      private void LoadValuesFromProfileNode(XmlNode profileNode)
      {
         Name = WebGrid.GetStringAttribute(profileNode, "View", "");


         // If parsing fails, parsedGuid stays Guid.Empty, which triggers generation of a new id
         // below.
         Guid.TryParse(WebGrid.GetStringAttribute(profileNode, "ViewId", ""), out Guid parsedGuid);
         ViewId = parsedGuid;
         if (ViewId == Guid.Empty)
         {
            ViewId = GetNewGuid();
            _viewIdChanged = true;
         }
         FilterActive = WebGrid.GetBoolAttribute(profileNode, "Filter", false);
         Unpinned = WebGrid.GetBoolAttribute(profileNode, "Unpinned", false);
         ShowUnpinned = WebGrid.GetBoolAttribute(profileNode, "ShowUnpinned", false);
         foreach (XmlNode columnNode in profileNode.SelectNodes("Column"))
         {
            if (WebGrid.GetBoolAttribute(columnNode, "Visible", false))
            {
               Column column = null;
               string columnName = WebGrid.GetStringAttribute(columnNode, "Id", null);
               if (!string.IsNullOrEmpty(columnName))
               {
                  column = Columns.FirstOrDefault(c => c.Definition.Id == columnName);
               }


               // Stays -1 when the column was found by name; it is used in the definition lookup
               // below only when the node has no Id. For example, Id="" and ColumnId="5" looks up
               // the definition with Index 5.
               int columnId = -1;
               if (column == null)
               {
                  columnId = WebGrid.GetIntAttribute(columnNode, "ColumnId", -1);
                  column = Columns.FirstOrDefault(c => c.Definition.Index == columnId);
               }


               if (column == null)
               {
                  var columnDef = !string.IsNullOrEmpty(columnName)
                     ? _grid.Columns.FirstOrDefault(d => d.Id == columnName)
                     : _grid.Columns.FirstOrDefault(d => d.Index == columnId);
                  if (columnDef != null)
                  {
                     Columns.Add(new Column(columnDef, columnNode));
                  }
               }
            }
         }
      }

      /// <summary>
      /// Every caller sets _grid before reaching this method, which dereferences it.
      /// </summary>
      private Guid GetNewGuid()
      {
         Guid newId;
         //Ensures that the guid is unique for grid because it can also be given out based on viewName
         do
         {
            newId = Guid.NewGuid();
         }
         while (_grid.GetViewById(newId) != null);
         return newId;
      }

      /// <summary>
      /// Adds an unsorted column of width 20 for each grid definition flagged gccfPermanentCheckbox
      /// that the view does not already contain. SaveState never writes these columns, so every
      /// constructor except the first two re-adds them this way.
      /// </summary>
      private void AddStaticColumns()
      {
         foreach (ColumnDefinition columnNode in _grid.Columns.Where(
            c => c.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox)))
         {
            if (!Columns.Any(c => c.Definition.Id == columnNode.Id))
            {
               ColumnDefinition def = _grid.Columns.FirstOrDefault(d => d.Id == columnNode.Id);
               if (def != null)
               {
                  Column column = new Column(def, SortDirection.None, -1);
                  column.Width = 20;
                  Columns.Add(column);
               }
            }
         }
      }
      /// <summary>
      /// Returns the root "View" element of the record's Settings XML. The shared check uses this
      /// view's SharedViewId, not the record's id.
      /// </summary>
      private XmlNode GetSharedViewValue(SharedView sharedView)
      {
         if (!IsShared())
         {
            return null;
         }
         XmlDocument doc = new XmlDocument();
         doc.LoadXml(WebGrid.GetStateString(sharedView.Settings));
         return doc.SelectSingleNode("View");
      }

      /// <summary>
      /// Returns null for a personal view or when no row matches SharedViewId.
      /// </summary>
      private SharedView GetSharedView()
      {
         if (!IsShared())
         {
            return null;
         }
         using (ScopeInfo connScope = ConnectionScope.Get())
         {
            return connScope.Connection.Query<SharedView>("select id, OwnerPersonId, Settings, GridName, Removed from SharedView where id=@id", new { @id = SharedViewId }, connScope.Transaction).FirstOrDefault();
         }
      }

      /// <summary>
      /// Serializes the view with Unpinned and ShowUnpinned cleared, so the stored shared settings
      /// are always pinned, then restores both flags. It overwrites the row's Settings in a
      /// transaction and clears the cache.
      /// </summary>
      public void UpdateSharedViewValue()
      {
         var oldStateUnpinned = this.Unpinned;
         this.Unpinned = false;
         var oldStateShowunpinned = this.ShowUnpinned;
         this.ShowUnpinned = false;
         XmlDocument doc = new XmlDocument();
         XmlElement elem = SaveState(doc);
         this.Unpinned = oldStateUnpinned;
         this.ShowUnpinned = oldStateShowunpinned;
         using (ScopeInfo connScope = ConnectionScope.Get())
         {
            connScope.BeginTransaction();

            SharedView sv = connScope.Connection.Get<SharedView>(SharedViewId, connScope.Transaction);
            sv.Settings = _grid.CreateProfileValue(elem.OuterXml);

            connScope.Connection.Update(sv, connScope.Transaction);

            connScope.CommitTransaction();
         }

         ClearSharedViewsCache();
      }
      /// <summary>
      /// Inserts a new SharedView owned by the current person and holding the current state, stores
      /// the generated key in SharedViewId, and only then adds recipients, since recipient rows
      /// reference that id. Returns the new id.
      /// </summary>
      public int ChangeToSharedView(List<int> shareWithGroupsIds, List<int> shareWithUsersIds)
      {
         using (ScopeInfo connScope = ConnectionScope.Get())
         {
            XmlDocument doc = new XmlDocument();
            XmlElement elem = SaveState(doc);

            connScope.BeginTransaction();
            SharedView sv = new SharedView
            {
               OwnerPersonId = PersonPrincipal.CurrentPersonId,
               GridName = _grid.FullName,
               Settings = _grid.CreateProfileValue(elem.OuterXml),
            };
            SharedViewId = (int)connScope.Connection.Insert(sv, connScope.Transaction);
            /*Recipients of the shared view*/
            InsertSharedViewRecipients(shareWithGroupsIds, shareWithUsersIds);
            connScope.CommitTransaction();

            ClearSharedViewsCache();

            return SharedViewId;
         }
      }
      /// <summary>
      /// Clears only the in-memory link; the SharedView row in the database is left untouched.
      /// </summary>
      public void ChangeToPersonalView()
      {
         SharedViewId = 0;
         OwnerPersonId = 0;
         OwnerPersonName = "";
      }

      /// <summary>
      /// Changes the owner only when newViewOwner is non-zero and differs from the current owner.
      /// It replaces all recipients by deleting and re-inserting them, and marks the view removed
      /// with the server time when both lists are empty. Both lists must be non-null.
      /// </summary>
      public void UpdateSharedViewSettings(List<int> shareWithGroupsIds, List<int> shareWithUsersIds, int newViewOwner)
      {
         using (ScopeInfo connScope = ConnectionScope.Get())
         {
            connScope.BeginTransaction();

            if (this.OwnerPersonId != newViewOwner && newViewOwner != 0)
            {
               SharedView sv = connScope.Connection.Get<SharedView>(this.SharedViewId, connScope.Transaction);
               sv.OwnerPersonId = newViewOwner;
               connScope.Connection.Update(sv, connScope.Transaction);

               this.OwnerPersonId = newViewOwner;
               this.OwnerPersonName = Models.Database.tPerson.Get(newViewOwner)?.sPerson;
            }

            connScope.Connection.Query("delete from SharedViewRecipient where SharedViewId = @id", new { id = this.SharedViewId }, connScope.Transaction);

            InsertSharedViewRecipients(shareWithGroupsIds, shareWithUsersIds);

            if (!shareWithGroupsIds.Any() && !shareWithUsersIds.Any())
            {
               connScope.Connection.Query("UPDATE SharedView SET Removed = GETDATE() where id = @id", new { id = this.SharedViewId }, connScope.Transaction);
            }

            connScope.CommitTransaction();
         }

         ClearSharedViewsCache();
      }

      /// <summary>
      /// Soft delete: the row stays and only Removed is set, which makes the profile-node
      /// constructor treat the view as personal.
      /// </summary>
      public void DeleteSharedView()
      {
         using (ScopeInfo connScope = ConnectionScope.Get())
         {
            connScope.BeginTransaction();

            SharedView sv = connScope.Connection.Get<SharedView>(this.SharedViewId, connScope.Transaction);

            sv.Removed = DateTime.UtcNow;


            connScope.Connection.Update(sv, connScope.Transaction);

            connScope.CommitTransaction();
         }

         ClearSharedViewsCache();
      }

      /// <summary>
      /// Discards local column changes and reloads columns, name, id and flags from the stored
      /// shared settings, adding the static columns first; RelationsBrowsing and UnreadTicketsCount
      /// are not reloaded.
      /// </summary>
      public void RestoreSharedView()
      {
         XmlNode sharedView = GetSharedViewValue(GetSharedView());
         Columns.Clear();
         AddStaticColumns();
         LoadValuesFromProfileNode(sharedView);
      }


      /// <summary>
      /// Adds one recipient row per role id with PersonId null and one per person id with RoleId
      /// null, all linked to SharedViewId, then clears the cache.
      /// </summary>
      private void InsertSharedViewRecipients(List<int> shareWithGroupsIds, List<int> shareWithUsersIds)
      {
         using (ScopeInfo connScope = ConnectionScope.Get())
         {
            connScope.BeginTransaction();

            foreach (int roleId in shareWithGroupsIds)
            {
               SharedViewRecipient svg = new SharedViewRecipient
               {
                  RoleId = roleId,
                  PersonId = null,
                  SharedViewId = this.SharedViewId,
               };
               connScope.Connection.Insert(svg, connScope.Transaction);
            }

            foreach (int personId in shareWithUsersIds)
            {
               SharedViewRecipient svu = new SharedViewRecipient
               {
                  RoleId = null,
                  PersonId = personId,
                  SharedViewId = this.SharedViewId,
               };
               connScope.Connection.Insert(svu, connScope.Transaction);
            }

            connScope.CommitTransaction();
         }
         ClearSharedViewsCache();
      }

      /// <summary>
      /// Returns the roles and persons receiving this shared view in one union query; IsPerson is 0
      /// for roles and 1 for persons.
      /// </summary>
      public List<SuggestUserOrGroupModel> GetSharedViewRecipients()
      {
         using (ScopeInfo connScope = ConnectionScope.Get())
         {
            string sql = @"
select 
	r.iRoleId as Id,
	r.sRole as [Name],
    null as PersonPortraitHash,
	convert(bit, 0) IsPerson
from SharedViewRecipient svg
join tRole r on r.iRoleId = svg.RoleId
where svg.SharedViewId = @id

union all

select
	p.iPersonId as Id,
	p.sPerson as [Name],
    p.PersonPortraitHash,
	convert(bit, 1) IsPerson
from SharedViewRecipient svg
join tPerson p on p.iPersonId = svg.PersonId
where svg.SharedViewId = @id";

            var result = connScope.Connection.Query<SuggestUserOrGroupModel>(sql, new { @id = this.SharedViewId }, connScope.Transaction).ToList();
            foreach (var item in result)
            {
               // The portrait flag is true only for rows with a portrait hash, so role rows, which
               // select a null hash, always get false.
               item.Portrait
                  = new Models.Common.PortraitModel(item.Name, item.Id, "portrait-20", !string.IsNullOrEmpty(item.PersonPortraitHash), 64, item.IsPerson);
            }
            return result;
         }
      }

      #region Columns
      /// <summary>
      /// Columns whose definition has Display set.
      /// </summary>
      public List<Column> VisibleColumns => Columns.Where(c => c.Definition.Display).ToList();
      /// <summary>
      /// Current columns plus an unsorted column for each hidden grid definition that matches no
      /// current column by Id or by DisplayDbColumn.
      /// </summary>
      public List<Column> SelectableColumns
      {
         get
         {
            List<Column> cols = new List<Column>(Columns);
            foreach (ColumnDefinition def in _grid.Columns.Where(c => !c.Display))
            {
               if (!Columns.Any(c => c.Definition.Id == def.Id || c.Definition.DisplayDbColumn == def.DisplayDbColumn))
               {
                  cols.Add(new Column(def, SortDirection.None, -1));
               }
            }

            return cols;
         }
      }

      #endregion
      #region Call handlers
      /// <summary>
      /// A non-empty ForcedSortExpression is returned as is. Otherwise the sorted columns, in
      /// Sort.Order order, each yield a fragment passed to Reduce with a ", " separator; the grid
      /// default is used when nothing is sorted, and the key column is appended as a tiebreaker.
      /// </summary>
      public string SortExpression
      {
         get
         {
            if (!string.IsNullOrEmpty(ForcedSortExpression))
            {
               return ForcedSortExpression;
            }

            string sortExpression =Columns.Where(c => c.Sort.Order > -1 && c.Sort.Direction != SortDirection.None)
                                                            .OrderBy(c => c.Sort.Order)
                                                            .Reduce(", ", c =>
                                                            {
                                                               string[] args = null;
                                                               string fUsedColumn;
                                                               string expression = "";
                                                               string dateNullLastExpression = "";

                                                               // A definition's OrderBy may list several columns;
                                                               // the first gets the direction and any NULL
                                                               // ordering, and the rest get only the direction.
                                                               if (c.Definition.OrderBy.IndexOf(',') > -1)
                                                               {
                                                                  args = c.Definition.OrderBy.Split(',');
                                                                  fUsedColumn = args[0];
                                                               }
                                                               else
                                                               {
                                                                  fUsedColumn = c.Definition.OrderBy;
                                                               }

                                                               if (c.Definition.Type == SqlDbType.DateTime 
                                                                  || c.Definition.Type == SqlDbType.Date
                                                                  || c.Definition.OrderNullLast)
                                                               {
                                                                  // The NULL ordering applies only when the first
                                                                  // OrderBy column is the displayed column itself,
                                                                  // ignoring square brackets. For example, OrderBy
                                                                  // "[Due],[Id]" on a DateTime column "Due",
                                                                  // ascending, gives "(CASE WHEN [Due] IS NULL THEN 1
                                                                  // ELSE 0 END) ASC, [Due] ASC, [Id] ASC".
                                                                  if (fUsedColumn.Replace("[", "").Replace("]", "") == c.Definition.DisplayDbColumn.Replace("[", "").Replace("]", ""))
                                                                  {
                                                                     if (c.Sort.Direction == SortDirection.Ascending)
                                                                        dateNullLastExpression = "(CASE WHEN {0} IS NULL THEN 1 ELSE 0 END) ASC, {0} ASC";
                                                                     else
                                                                        dateNullLastExpression = "(CASE WHEN {0} IS NULL THEN 1 ELSE 0 END) DESC, {0} DESC";
                                                                  }
                                                               }

                                                               if (c.Sort.Direction == SortDirection.Ascending)
                                                                  expression = "{0} ASC";
                                                               else
                                                                  expression = "{0} DESC";

                                                               string sortExpression = "";
                                                               if (!string.IsNullOrEmpty(dateNullLastExpression))
                                                               {
                                                                  sortExpression = string.Format(dateNullLastExpression, fUsedColumn);
                                                               }
                                                               else
                                                               {
                                                                  sortExpression = string.Format(expression, fUsedColumn);
                                                               }

                                                               if (args != null && args.Length > 0)
                                                               {
                                                                  for (int i = 1; i < args.Length; i++)
                                                                  {
                                                                     sortExpression += ", " + string.Format(expression, args[i]);
                                                                  }
                                                               }

                                                               return sortExpression;
                                                            });

            if (string.IsNullOrEmpty(sortExpression))
            {
               sortExpression = _grid.DefaultSortExpression();
            }

            // Makes the order deterministic with the key column unless the expression already
            // contains its name; for example, "[Due] ASC" with key "Id" becomes "[Due] ASC,[Id]
            // ASC".
            if (_grid.KeyColumn != null && !string.IsNullOrEmpty(_grid.KeyColumn.DisplayDbColumn) && !sortExpression.Contains(_grid.KeyColumn.DisplayDbColumn))
            {
               sortExpression += ",[" + _grid.KeyColumn.DisplayDbColumn + "] ASC";
            }

            return sortExpression;
         }
      }
      /// <summary>
      /// Looks up the definition by DisplayDbColumn on the passed grid rather than _grid, and adds
      /// it unsorted with width 250 and the given filter; FilterActive is not updated here.
      /// </summary>
      public void AddColumn(string dbColumn, WebGrid grid, string filterValue)
      {
         Column col = new Column(grid.Columns.FirstOrDefault(col => col.DisplayDbColumn == dbColumn), SortDirection.None, -1);
         col.Filter = filterValue;
         col.Width = 250;
         Columns.Add(col);
      }

      /// <summary>
      /// Upserts the unread count for the current person and this view, storing the ViewId string
      /// in ViewName. It updates the row, inserts one when no row matched, and uses its own
      /// connection for the current request's host, so HttpContext.Current must be available.
      /// </summary>
      public void SaveUnreadTicketCountToCache(int count)
      {
         using (IDbConnection conn = new SqlConnection(Global.Connection.ConnectionStringHelper.GetConnectionString(HttpContext.Current.Request.Url.DnsSafeHost)))
         {
            conn.Open();
            using (IDbTransaction transaction = conn.BeginTransaction())
            {
               string sql = @"
   update PersonGridView set UnreadTicketsCount = @count,LastCheck = @date
   where PersonId = @personId and GridName = 'Software\ALC\Service Desk\Layout\Console\HdTicketListCtrl_AllRequest' and ViewName = @viewName

   if @@rowcount = 0
      insert into PersonGridView (PersonId,UnreadTicketsCount,GridName,ViewName,LastCheck) values (@personId, @count, @gridName, @viewName, @date)
";
               conn.Execute(sql, new { personId = PersonPrincipal.CurrentPersonId, count = count, gridName = _grid.FullName, viewName = this.ViewId.ToString(), date = DateTime.UtcNow }, transaction: transaction);
               transaction.Commit();
            }
         }
      }
      #endregion
      #region State
      /// <summary>
      /// Writes the attributes that LoadValuesFromProfileNode reads. Optional flags appear only
      /// when true, with the value "1", and the permanent checkbox columns are left out because
      /// loading re-adds them.
      /// </summary>
      public XmlElement SaveState(XmlDocument doc)
      {
         XmlElement viewElement = doc.CreateElement("View");

         //name
         viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "View", Name));

         //viewid
         viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "ViewId", ViewId.ToString()));

         //shared view
         if (SharedViewId != 0)
         {
            viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "SharedViewId", SharedViewId.ToString()));
         }

         //relations browsing
         if (RelationsBrowsing)
         {
            viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "RelationsBrowsing", "1"));
         }

         //unread tickets count
         if (UnreadTicketsCount)
         {
            viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "UnreadTicketsCount", "1"));
         }
         //filter
         if (FilterActive)
         {
            viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "Filter", "1"));
         }

         //unpinned
         if (Unpinned)
         {
            viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "Unpinned", "1"));
         }

          //show unpinned
          if (ShowUnpinned)
         {
            viewElement.Attributes.Append(WebGrid.CreateAttribute(doc, "ShowUnpinned", "1"));
         }
         //columns

         foreach (Column column in Columns)
         {
            if(!column.Definition.Flags.HasFlag(ColumnDefinition.EGridListHeaderDataFlag.gccfPermanentCheckbox))
               viewElement.AppendChild(column.SaveState(doc));
         }

         return viewElement;
      }
      #endregion
      #region Helpers
      public WebGrid Grid()
      {
         return _grid;
      }

      /// <summary>
      /// Keeps existing columns that are listed, in their current order and with their sort, width
      /// and filter, then appends new unsorted columns for listed ids in array order. Ids with no
      /// definition are ignored, static columns are dropped unless listed, null is ignored and an
      /// empty array removes all columns. For example, columns [A,B] with ids [C,A] become [A,C].
      /// </summary>
      public void UpdateVisibleColumns(string[] columnIds)
      {
         if (columnIds == null) return;
         List<Column> newColumns = new List<Column>();
         foreach (Column existing in Columns)
         {
            if (columnIds.Any(id => id == existing.Definition.Id))
            {
               newColumns.Add(existing);
            }
         }
         foreach (string id in columnIds)
         {
            Column existing = Columns.FirstOrDefault(c => c.Definition.Id == id);
            ColumnDefinition def = _grid.Columns.FirstOrDefault(c => c.Id == id);
            if (existing == null && def != null)
            {
               newColumns.Add(new Column(def, SortDirection.None, -1));
            }
         }
         Columns = newColumns;
      }

      /// <summary>
      /// Matches DisplayDbColumn exactly, and only among displayed columns.
      /// </summary>
      public bool IsColumnVisible(string name)
      {
         return Columns.Where(c => c.Definition.Display && c.Definition.DisplayDbColumn == name).Count() > 0;
      }

      /// <summary>
      /// Prefix match on DisplayDbColumn among displayed columns.
      /// </summary>
      public bool IsAnyCustomColumnVisible(string prefixName)
      {
         return Columns.Where(c => c.Definition.Display && c.Definition.DisplayDbColumn.StartsWith(prefixName)).Count() > 0;
      }

      public bool IsShared()
      {
         return SharedViewId != 0;
      }
      #endregion
      #region Overrides
      /// <summary>
      /// For example, a shared pinned view gives "3 : Open : &lt;guid&gt; : Shared".
      /// </summary>
      public override string ToString()
      {
         return $"{Index} : {Name} : {ViewId} {(IsShared() ? ": Shared" : null)}{(Unpinned ? ": Unpinned" : null)}";
      }

      /// <summary>
      /// Ranks pinned views as 0, unpinned personal views as 1 and unpinned shared views as 2.
      /// </summary>
      public int SortOrder
      {
         get
         {
            if (Unpinned)
            {
               if (IsShared())
                  return 2;
               else
                  return 1;
            }
            else
               return 0;
         }
      }

      private static void ClearSharedViewsCache()
      {
         CacheUtil.RemoveItem(SharedViewsCacheId);
         CacheUtil.RemoveItem(SharedViewsForUserCacheId);
      }

      #endregion
      #region ForcedSortExpression
      /// <summary>
      /// When non-empty, SortExpression returns it unchanged, with no key column appended.
      /// </summary>
      public string ForcedSortExpression { get; set; }
      #endregion
   }
}
