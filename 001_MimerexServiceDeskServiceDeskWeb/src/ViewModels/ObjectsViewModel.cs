/*
 * Builds the view data for the object tree and object grid pages. PrepareViewModelWithGridView
 * replaces Grid with a new ObjectsGrid and records the selected object. It then adds and activates
 * a view filtered to the paths under that object, and looks up the recycle bin's node id. The
 * other classes here are plain data carriers for tree nodes, move requests, new objects and links.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Objects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using Mimerex.API.AM.Model;
using Mimerex.API.Common;


namespace Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels
{
    public class ObjectsViewModel
    {
        public ObjectTreePurpose Purpose { get; set; } = ObjectTreePurpose.Default;
        public IEnumerable<ObjectsTreeViewModel> Objects { get; set; }
        public ObjectsGrid Grid { get; set; }
        public TicketDetailsModel TicketDetails { get; set; }
        public int RecycleBinId { get; set; }
        public int ResultsCount { get; set; }
        public bool ShowSearchWarning { get; set; }
        public bool AfterSearch { get; set; }
        public int? SelectedObjectId { get; set; }

        /// <summary>
        /// Replaces any existing Grid. The steps must stay in this order: SelectedObjectId has to
        /// be set before AddViewToGridByStateString runs, because that method loads the node from
        /// it.
        /// </summary>
        public void PrepareViewModelWithGridView(int selectedObjectId, string stateString)
        {
            Grid = new ObjectsGrid();
            SelectedObjectId = selectedObjectId;
            AddViewToGridByStateString(stateString);
            RecycleBinId = API.AM.Object.GetSpecialObject(ObjectClass.Code.RecycleBin).intNodeId;
        }

        private void AddViewToGridByStateString(string stateString)
        {
            var view = new Models.Grid.View(Grid, stateString);
            // The index is the view count before the Add at the end of this method, so it equals
            // the view's position in Grid.Views once added.
            view.Index = Grid.Views.Count();

            // Through PrepareViewModelWithGridView the id is always set. If it were null,
            // GetValueOrDefault would look up id 0 instead.
            var node = API.AM.Object.GetById(PersonPrincipal.CurrentPersonId, SelectedObjectId.GetValueOrDefault());
            view.ViewId = Guid.NewGuid();
            view.Changed = true;
            view.Name = node.txtName + "*";
            // The slash is left out for a root node with an empty path, so the filter never starts
            // with "/".
            string slash = string.IsNullOrEmpty(node.txtPath) ? string.Empty : "/";
            var filter = $"\"{node.txtPath}{slash}{node.txtName}\" or \"{node.txtPath}{slash}{node.txtName}/*\"";
            // If a path column is already visible, its filter is overwritten so that no second
            // path column is added. Otherwise the column is added with the filter already applied.
            var pathColumn = view.VisibleColumns.FirstOrDefault(x => x.Definition.DisplayDbColumn == nameof(tblNode.txtPath));
            if (pathColumn == null)
            {
                view.AddColumn(nameof(tblNode.txtPath), Grid, filter);
            }
            else
            {
                pathColumn.Filter = filter;
            }

            // The new view becomes the active one even though other views may already exist in the
            // grid.
            Grid.ActiveView = view;
            Grid.Views.Add(view);
        }
    }

    public class ObjectsTreeViewModel
    {
        public int id { get; set; }
        public int? pId { get; set; }
        public string name { get; set; }
        public string icon { get; set; }
        public bool isParent { get; set; }
        public int classId { get; set; }
        public string className { get; set; }
        public bool click { get; set; } = true;
        public bool target { get; set; }
        public bool drag { get; set; }
        public bool isDefaultTemplate { get; set; }
    }

    public class ObjectsTreeAlertViewModel : ObjectsTreeViewModel
    {
        public bool requiredPropertyAlert { get; set; }
        public bool hideRequiredPropertyAlert { get; set; }
    }


    
    public class MoveObjectViewModel
    {
        public IEnumerable<int> Ids { get; set; }
        public string IdsJson { get; set; }
        public string ClassName { get; set; }
        public string ObjectName { get; set; }
        public int? DestId { get; set; }
        public string AutoActionErrorMessage { get; set; }
        public bool ForceCheck { get; set; }
        public bool Templates { get; set; }
    }
    public class NewObjectViewModel
    {
        public NewObjectViewModel()
        { }
        public int? ParentId { get; set; }
        public int SelectedNode { get; set; }

        public int TemplateId { get; set; }

    }
    public class AddLinkViewModel
    {
        public AddLinkViewModel() { }

        public AddLinkViewModel(int objectId)
        {
            ObjectId = objectId;
        }
        public int ObjectId { get; set; }
        public string Url { get; set; }
    }
}
