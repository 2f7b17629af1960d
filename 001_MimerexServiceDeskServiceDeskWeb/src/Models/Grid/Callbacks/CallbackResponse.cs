/*
 * Applies a posted grid callback to a WebGrid's view lists and serializes the result for the
 * client. The constructor copies the model's parameters, callback name and archive value;
 * subclasses call UpdateRequestedView inside Execute, which first runs view-choosing commands
 * (show, delete, pin, unpin, restore, updateShare), builds a view from the posted model when none
 * was chosen, then runs move, save or share, and finally saves the grid state for the current
 * person. Named parameters are removed from AdditionalParameters as they are read, so only unread
 * ones, plus any __newViewId, go back through GetJson. GridSettingsCallbackResponse renders the
 * settings form for the resulting view.
 */
using Mimerex.Global.Performance;
using Mimerex.Global.Performance.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    /// <summary>
    /// Callback response for working with the grid (sorting, filtering, layout, ...).
    /// </summary>
    public abstract class CallbackResponse
    {
        [NonSerialized]
        public CallbackModel _model;
        [NonSerialized]
        public View RequestedView;
        [NonSerialized]
        public WebGrid _grid;

        [NonSerialized]
        public int Archive;
        [NonSerialized]
        public string StateString;
        [NonSerialized]
        public string SessionId;
        [NonSerialized]
        public bool ViewRestored;
        [NonSerialized]
        public bool ViewNewNotSaved;
        [NonSerialized]
        public bool Unpinned;

        /// <summary>
        /// Used both to parse JSON list parameters such as __groupIds and to write the response
        /// JSON.
        /// </summary>
        protected JavaScriptSerializer Serializer;

        /// <summary>
        /// Creates a new instance of <see cref="CallbackResponse"/>.
        /// </summary>
        /// <param name="model">The callback model.</param>
        /// <param name="grid">The requested grid.</param>
        public CallbackResponse(CallbackModel model, WebGrid grid)
        {
            // The model may be null, giving an empty parameter dictionary, the select callback and
            // Archive -1; grid must not be null because its StateString is read here.
            _model = model;
            _grid = grid;
            AdditionalParameters = model?.additionalData ?? new Dictionary<string, string>();
            Callback = _model is null ? "select" : _model.callback;
            Archive = _model is null ? -1 : model.archive;
            StateString = grid.StateString;
            ViewRestored = false;
            ViewNewNotSaved = false;
            Unpinned = false;
            // Lifts the serializer's default length limit so large grid responses can still be
            // serialized.
            Serializer = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
        }

        public abstract Task ExecuteAsync();

        public abstract void Execute();

        /// <summary>
        /// The additional callback-parameters.
        /// </summary>
        public Dictionary<string, string> AdditionalParameters { get; set; }

        /// <summary>
        /// The callback.
        /// </summary>
        public string Callback { get; private set; }

        /// <summary>
        /// Returns the callback parameter.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the callback parameter.</param>
        public bool TryGetParameter(string name, out string value)
        {
            // A found parameter is consumed: a second call with the same name returns false, and
            // it is left out of the AdditionalParameters sent back to the client.
            if (AdditionalParameters.TryGetValue(name, out value))
            {
                AdditionalParameters.Remove(name);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the callback parameter.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the callback parameter.</param>
        public bool TryGetParameter(string name, out Guid value)
        {
            // On a missing or unparsable value the result is Guid.Empty; the string is removed
            // even when parsing fails.
            value = Guid.Empty;

            return TryGetParameter(name, out string guid) && Guid.TryParse(guid, out value);
        }

        /// <summary>
        /// Returns the callback parameter.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the callback parameter.</param>
        public bool TryGetParameter(string name, out int value)
        {
            // Missing or non-numeric values give 0; as with the other overloads, the raw string is
            // consumed either way.
            value = 0;
            return TryGetParameter(name, out string number) && int.TryParse(number, out value);
        }

        /// <summary>
        /// Returns the callback parameter.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the callback parameter.</param>
        public bool TryGetParameter(string name, out List<int> value)
        {
            // The value starts as an empty list, so a missing parameter or a failed JSON parse
            // (e.g. "1,2" without brackets) leaves callers with an empty list rather than null.
            value = new List<int>();

            if (!TryGetParameter(name, out string parameter))
                return false;

            try
            {
                value = Serializer.Deserialize<List<int>>(parameter);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the callback parameter.
        /// </summary>
        /// <param name="name">The name of the parameter.</param>
        /// <param name="value">The value of the callback parameter.</param>
        public bool TryGetParameter(string name, out bool value)
        {
            // Accepts "true" or "false" in any case; anything else gives false and returns false.
            value = false;
            return TryGetParameter(name, out string boolean) && bool.TryParse(boolean, out value);
        }

        /// <summary>
        /// Must run before RequestedView is read, because the commands below set it and the
        /// fallback creates it; it also mutates _grid.Views and _grid.PersistentViews in place.
        /// </summary>
        internal virtual void UpdateRequestedView()
        {
            if (_model is null)
                return;

            switch (_model.command)
            {
                case "show":
                    Show();
                    break;
                case "delete":
                    Delete();
                    break;
                case "pin":
                    Pin();
                    break;
                case "unpin":
                    Unpin();
                    break;
                case "restore":
                    Restore();
                    break;
                case "updateShare":
                    UpdateSharedViewSettings();
                    break;
            }

            // Reached when no command chose a view, including show, delete or unpin whose target
            // id was not found; the view is then rebuilt from the posted model and grid.
            if (RequestedView is null)
            {
                View view = new View(_model, _grid);

                // A view posted without an id gets a generated one; returning it lets the client
                // address the same view on its next callback.
                if (_model.viewId == Guid.Empty)
                    AdditionalParameters["__newViewId"] = view.ViewId.ToString();

                _grid.UpdateOrCreate(view);
                SetRequestedView(view);
                // The two toggles only run on this fallback path, so their parameters are not
                // applied when a command already chose the view.
                ToggleRelationsBrowsing();
                ToggleUnreadTicketsCount();
            }

            // These commands run after the requested view is settled because they act on the view
            // identified by __viewId and then make it the active one.
            switch (_model.command)
            {
                case "move":
                    Move();
                    break;
                case "save":
                    Save();
                    break;
                case "share":
                    Share();
                    break;
            }

            // Persists the grid for the current person before StateString is refreshed, so the
            // client receives the state that was just saved.
            _grid.SaveState(PersonPrincipal.Current.LocalIdentity.Details.iPersonId);
            StateString = _grid.StateString;

            // True when the posted view is pinned but has no copy in PersistentViews; e.g. a
            // freshly built view with a new id is reported as new and not saved.
            ViewNewNotSaved = !_model.unpinned && !_grid.PersistentViews.Any(v => v.ViewId == _model.viewId);
        }

        private View GetView(Guid id)
        {
            return _grid.GetViewById(id);
        }

        private View GetPersistentView(Guid viewId)
        {
            return _grid.PersistentViews.FirstOrDefault(v => v.ViewId == viewId);
        }

        /// <summary>
        /// A null view is ignored, so the previous active view and a null RequestedView are kept
        /// and the fallback in UpdateRequestedView decides.
        /// </summary>
        private void SetRequestedView(View view)
        {
            if (view is null)
                return;

            _grid.ActiveView = view;
            RequestedView = view;
        }

        private void Show()
        {
            // A missing __setViewId looks up Guid.Empty, which leaves RequestedView null unless
            // the grid returns a view for that id.
            TryGetParameter("__setViewId", out Guid viewId);
            var view = GetView(viewId);
            SetRequestedView(view);
        }

        private void Restore()
        {
            TryGetParameter("__viewId", out Guid viewId);
            View view = GetView(viewId);

            if (view is null)
                return;

            // Shared views are restored in place; only non-shared views are swapped for their
            // persistent copy below.
            if (view.IsShared())
            {
                view.RestoreSharedView();
                SetRequestedView(view);
                ViewRestored = true;
                return;
            }

            View persistentView = GetPersistentView(viewId);

            if (persistentView is object && view is object)
            {
                // The index is taken before removal so the persistent copy lands in the same slot;
                // e.g. with Views A,B,C restoring C at index 2 leaves a count of 2, so it is
                // appended and the order stays A,B,C.
                int index = _grid.Views.FindIndex(v => v == view);
                _grid.Views.Remove(view);

                if (index < 0 || index >= _grid.Views.Count)
                    _grid.Views.Add(persistentView);
                else
                    _grid.Views.Insert(index, persistentView);

                SetRequestedView(persistentView);
                ViewRestored = true;
            }
        }

        private void Delete()
        {
            TryGetParameter("__viewId", out Guid viewId);
            View view = GetView(viewId);

            if (view is null)
                return;

            // Removes the shared definition through the view before the view is dropped from both
            // local lists.
            if (view.IsShared())
                view.DeleteSharedView();

            _grid.Views.Remove(view);
            View persistentView = GetPersistentView(viewId);

            if (persistentView is object)
                _grid.PersistentViews.Remove(persistentView);

            // The client names the view to show after deletion; if it is not found the fallback
            // path builds one from the posted model.
            TryGetParameter("__setViewId", out Guid viewIdToSet);
            View viewToSet = GetView(viewIdToSet);
            SetRequestedView(viewToSet);
        }

        private void ToggleUnreadTicketsCount()
        {
            if (RequestedView is null)
                return;

            // The setting is written to the working view and, when present, to its persistent copy
            // so both agree when the state is saved.
            if (TryGetParameter("__unreadTicketsCountEnabled", out bool unreadTicketsCountEnabled))
            {
                RequestedView.UnreadTicketsCount = unreadTicketsCountEnabled;
                View persistentView = GetPersistentView(RequestedView.ViewId);

                if (persistentView is object)
                    persistentView.UnreadTicketsCount = unreadTicketsCountEnabled;
            }
        }

        /// <summary>
        /// Same pattern as ToggleUnreadTicketsCount, driven by the __relationsBrowsing parameter.
        /// </summary>
        private void ToggleRelationsBrowsing()
        {
            if (RequestedView is null)
                return;

            if (TryGetParameter("__relationsBrowsing", out bool relationsBrowsing))
            {
                RequestedView.RelationsBrowsing = relationsBrowsing;
                View persistentView = GetPersistentView(RequestedView.ViewId);

                if (persistentView is object)
                    persistentView.RelationsBrowsing = relationsBrowsing;
            }
        }

        private void Save()
        {
            TryGetParameter("__viewId", out Guid viewId);
            View view = GetView(viewId);
            Save(view);
            SetRequestedView(view);
        }

        /// <summary>
        /// Shared views first push their current settings through UpdateSharedViewValue; an
        /// unpinned shared view is then dropped from PersistentViews, while every other view is
        /// stored there.
        /// </summary>
        private void Save(View view)
        {
            if (view is null)
                return;

            bool isSharedView = view.IsShared();

            if (isSharedView)
                view.UpdateSharedViewValue();

            //If shared view is unpinned we need to remove it from PersistentViews
            if (isSharedView && view.Unpinned)
            {
                View persistentView = GetPersistentView(view.ViewId);

                if (persistentView is object)
                    _grid.PersistentViews.Remove(persistentView);
            }
            else
            {
                // Replacing at the found index keeps the view's position among persistent views; a
                // view without a persistent copy is appended.
                int index = _grid.PersistentViews.FindIndex(v => v.ViewId == view.ViewId);

                if (index == -1)
                    _grid.PersistentViews.Add(view);
                else
                    _grid.PersistentViews[index] = view;
            }
        }

        private void Move()
        {
            TryGetParameter("__viewId", out Guid viewId);
            TryGetParameter("__nextViewId", out Guid nextViewId);

            View d = GetView(viewId);

            if (d is null)
                return;

            d.Unpinned = false;
            // Removal comes before the index lookup so positions refer to the list without the
            // moved view; e.g. Views A,B,C moving C before A gives A,B then C,A,B, and an unknown
            // __nextViewId appends it.
            _grid.Views.Remove(d);
            int i = _grid.Views.FindIndex(v => v.ViewId == nextViewId);

            if (i != -1)
                _grid.Views.Insert(i, d);
            else
                _grid.Views.Add(d);

            View pd = GetPersistentView(viewId);

            if (pd is object)
                _grid.PersistentViews.Remove(pd);

            // The same reordering is applied to PersistentViews with the working view itself, so a
            // moved view is also stored as persistent and pinned.
            i = _grid.PersistentViews.FindIndex(v => v.ViewId == nextViewId);

            if (i != -1)
                _grid.PersistentViews.Insert(i, d);
            else
                _grid.PersistentViews.Add(d);

            SetRequestedView(d);
        }

        private void Pin()
        {
            TryGetParameter("__viewId", out Guid viewId);
            View d = GetView(viewId);

            if (d is null)
                return;

            // Clears both unpinned flags, then replaces any persistent copy with this view, which
            // places it at the end of PersistentViews.
            d.Unpinned = false;
            d.ShowUnpinned = false;
            SetRequestedView(d);

            View pd = GetPersistentView(d.ViewId);

            if (pd is object)
                _grid.PersistentViews.Remove(pd);

            _grid.PersistentViews.Add(d);
        }

        private void Unpin()
        {
            TryGetParameter("__viewId", out Guid viewId);
            View d = GetView(viewId);

            if (d is null)
                return;

            d.Unpinned = true;
            // The index is read before the view leaves the lists, to choose a neighbour to
            // activate when __nextViewId names no view.
            int removedIndex = d.Index;

            View pd = GetPersistentView(d.ViewId);

            if (pd is object)
                _grid.PersistentViews.Remove(pd);

            //If shared view is unpinned we remove it from both, Views (when unpinning it is removed from this collection) and PersistentViews, so there is no reason to save it again in PersistentViews
            if (!d.IsShared())
                _grid.PersistentViews.Add(d);

            TryGetParameter("__nextViewId", out Guid nextViewId);
            View viewToSet = GetView(nextViewId);

            if (viewToSet is null)
            {
                // The view just before the unpinned one becomes active: Index 3 selects Index 2,
                // and Index 0 selects Index 0.
                int newActiveIndex = removedIndex > 0 ? removedIndex - 1 : 0;
                viewToSet = _grid.Views.FirstOrDefault(v => v.Index == newActiveIndex);
            }

            SetRequestedView(viewToSet);
        }

        private void Share()
        {
            TryGetParameter("__viewId", out Guid viewId);
            TryGetParameter("__groupIds", out List<int> groupIds);
            TryGetParameter("__userIds", out List<int> userIds);

            View sharedView = GetView(viewId);

            if (sharedView is null)
                return;

            // ChangeToSharedView returns the shared id, which is stored with the current person as
            // owner; missing group or user parameters arrive here as empty lists.
            int sharedViewId = sharedView.ChangeToSharedView(groupIds, userIds);
            sharedView.SharedViewId = sharedViewId;
            sharedView.OwnerPersonId = PersonPrincipal.CurrentPersonId;
            sharedView.OwnerPersonName = PersonPrincipal.CurrentPerson.sPerson;

            View persistentView = GetPersistentView(viewId);

            // A pinned view keeps its persistent copy in step with the new shared id and owner; an
            // unpinned one loses it, and a pinned view without a copy is added.
            if (persistentView is object)
            {
                if (sharedView.Unpinned)
                {
                    _grid.PersistentViews.Remove(persistentView);
                }
                else
                {
                    persistentView.SharedViewId = sharedViewId;
                    persistentView.OwnerPersonId = PersonPrincipal.CurrentPersonId;
                    persistentView.OwnerPersonName = PersonPrincipal.CurrentPerson.sPerson;
                }
            }
            else if (!sharedView.Unpinned)
            {
                _grid.PersistentViews.Add(sharedView);
            }

            //Because of default overrides, in view.ChangeToSharedView() is called also SetOverride() which regenerates the view from DB to default view
            //So after this is need to SetRequestedView(), because the shared view is currently active
            SetRequestedView(sharedView);
        }

        /// <summary>
        /// Updates shared view settings.
        /// Why call it from updateShare command (even if updating share from the popup is mutually exclusive)?
        /// Because updating and sharing a view have to share one ajax call (otherwise currently active shared view would be reverted 
        /// to a default view because of a shared view update inside a popup).
        /// </summary>
        private void UpdateSharedViewSettings()
        {
            TryGetParameter("__sharedViewId", out int sharedViewId);
            bool restoreDefault = false;

            // A positive __unshareViewId overrides __sharedViewId and marks that the view should
            // be detached from its share afterwards.
            if (TryGetParameter("__unshareViewId", out int unshareViewId) && unshareViewId > 0)
            {
                sharedViewId = unshareViewId;
                restoreDefault = true;
            }

            TryGetParameter("__groupIds", out List<int> groupIds);
            TryGetParameter("__userIds", out List<int> userIds);
            TryGetParameter("__viewOwner", out int ownerPersonId);

            // Views are matched by shared id, not ViewId, because the popup sends the shared id;
            // with no matching view nothing changes.
            View view = _grid.Views.FirstOrDefault(v => v.SharedViewId == sharedViewId);

            if (view is null)
                return;

            view.UpdateSharedViewSettings(groupIds, userIds, ownerPersonId);
            View persistentView = _grid.PersistentViews.FirstOrDefault(v => v.SharedViewId == sharedViewId);

            // Without a persistent copy, an unshared view gets shared id 0, is marked unpinned and
            // goes through Save; a view with a persistent copy keeps its shared id here.
            if (persistentView is null)
            {
                if (restoreDefault)
                {
                    view.SharedViewId = 0;
                    view.Unpinned = true;
                    Save(view);
                }

                return;
            }

            // Copies the owner that UpdateSharedViewSettings may have changed, so the persistent
            // copy matches the working view.
            persistentView.OwnerPersonId = view.OwnerPersonId;
            persistentView.OwnerPersonName = view.OwnerPersonName;
        }

        /// <summary>
        /// Serializes the callback model to JSON-string.
        /// </summary>
        public virtual string GetJson()
        {
            // Serializes the whole response object; the subclasses here override this to send only
            // selected members.
            return Serializer.Serialize(this);
        }

        /// <summary>
        /// Gets an application operation, which is used for performance meter.
        /// </summary>
        public virtual AppOperation GetAppOperation()
        {
            // The base response supplies no performance-meter operation; a null result means
            // nothing to record.
            return (null);
        }

        /// <summary>
        /// Gets application operation data, which are used for performance meter.
        /// </summary>
        public virtual AppOperationData[] GetAppOperationData()
        {
            return (null);
        }
    }
    /// <summary>
    /// Represents the response which contains the rendered grid-settings-form.
    /// </summary>
    public class GridSettingsCallbackResponse : CallbackResponse
    {
        /// <summary>
        /// Only read by RenderView; when null the form is not rendered.
        /// </summary>
        private ControllerContext _ctx;

        /// <summary>
        /// The rendered grid-settings-form.
        /// </summary>
        public string Render { get; private set; }

        /// <summary>
        /// Creates a new instance of <see cref="GridSettingsCallbackResponse"/>.
        /// </summary>
        /// <param name="model">The callback model.</param>
        /// <param name="grid">The requested grid.</param>
        /// <param name="ctx">The controller context. Used to render the form.</param>
        public GridSettingsCallbackResponse(CallbackModel model, WebGrid grid, ControllerContext ctx) : base(model, grid)
        {
            _ctx = ctx;
        }

        public async override Task ExecuteAsync()
        {
            await Infrastructure.Data.TaskWithHttpContext.Run(Execute);
        }

        public override void Execute()
        {
            // The view must be updated first because the form is rendered from RequestedView.
            UpdateRequestedView();
            Render = RenderView();
        }

        /// <summary>
        /// Renders the grid-settings-form.
        /// </summary>
        private string RenderView()
        {
            // Without a controller context there is nothing to render with, so Render is null in
            // the JSON.
            if (_ctx is null) return null;

            try
            {
                using (System.IO.StringWriter sw = new System.IO.StringWriter())
                {
                    ViewEngineResult viewResult = ViewEngines.Engines.FindPartialView(_ctx, "Grid/_TableSettings");
                    ViewDataDictionary<View> vData = new ViewDataDictionary<View>(RequestedView);
                    TempDataDictionary tData = new TempDataDictionary();

                    ViewContext viewContext = new ViewContext(_ctx, viewResult.View, vData, tData, sw);
                    viewResult.View.Render(viewContext, sw);

                    return sw.GetStringBuilder().ToString();
                }
            }
            catch (Exception ex)
            {
                // A rendering failure is not thrown; its message becomes the Render text sent to
                // the client.
                return ex.Message;
            }
        }

        public override string GetJson()
        {
            // Anonymous object limits the JSON to state, the new-view flag, the rendered form,
            // unread parameters and the callback name.
            return Serializer.Serialize(new
            {
                StateString,
                ViewNewNotSaved,
                Render,
                AdditionalParameters,
                Callback
            });
        }
    }
}
