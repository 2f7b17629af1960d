
/*
 * Carries one grid callback as posted by the client: which callback and command to run, the start
 * row, the view it targets (name, id, index, shared-view id and owner), per-column Field state,
 * free-form additionalData and view flags. CallbackResponse reads callback, command, viewId,
 * archive, unpinned and additionalData from it.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Callbacks
{
    public class CallbackModel
    {
        /// <summary>
        /// Names of the callbacks (the posted "callback").
        /// </summary>
        public static class Callbacks
        {
            /// <summary>
            /// Possible values of the callback property; the select value is also the callback name
            /// CallbackResponse uses when no model is posted.
            /// </summary>
            public const string SELECT = "select";
            public const string GRID_SETTINGS = "gridSettings";
            public const string SHARE_VIEW = "shareView";
            public const string POSSIBLE_VALUES = "possibleValues";
            public const string ANALYZE_IN_EXCEL = "analyzeInExcel";
            public const string COLUMNS_CHANGE = "columnsChange";
            public const string UPDATE_VIEW = "updateView";
        }

        public class Field
        {
            public string filter { get; set; }
            public SortDirection sort { get; set; }
            /// <summary>
            /// Defaults to -1 and width to 100, which apply when a posted field omits them.
            /// </summary>
            public int sortOrder { get; set; } = -1;
            public int width { get; set; } = 100;
            public string dbName { get; set; }
            public string id { get; set; }
            public int valuesFilter { get; set; }
        }

        public string callback { get; set; }
        public string command { get; set; }
        public int startRow { get; set; }

        public string viewName { get; set; }
        /// <summary>
        /// CallbackResponse treats Guid.Empty as a view not seen before and reports the generated
        /// id back as __newViewId.
        /// </summary>
        public Guid viewId { get; set; }
        public int viewIndex { get; set; }

        public int sharedViewId { get; set; }
        public int sharedViewOwner { get; set; }
        public string sharedViewOwnerName { get; set; }

        /// <summary>
        /// Starts as an empty list, so a model whose posted data has no fields still has a list to
        /// iterate.
        /// </summary>
        public List<Field> fields { get; set; } = new List<Field>();
        /// <summary>
        /// May be null; CallbackResponse then uses an empty dictionary instead.
        /// </summary>
        public Dictionary<string, string> additionalData { get; set; }
        public bool filterActive { get; set; }
        public string name { get; set; }
        public bool showTiles { get; set; }
        public int archive { get; set; }
        public int removed { get; set; }
        /// <summary>
        /// When true, CallbackResponse never sets ViewNewNotSaved for this model.
        /// </summary>
        public bool unpinned { get; set; }
        public int recordsPerSelect { get; set; }
        public bool detailHorizontal { get; set; }
    }
}
