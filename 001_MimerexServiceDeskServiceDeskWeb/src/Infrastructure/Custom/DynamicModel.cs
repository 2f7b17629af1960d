/*
 * Turns a dynamically described form into typed controls, then into validation errors and a ticket
 * body. FetchFromRequest reads a JSON list of form items from the request and walks it. For each
 * control item it creates, or reuses, a control object in a shared dictionary keyed by the cleaned
 * field name. It then reads the posted value and reports required-field and validation failures to
 * the MVC model state. Work-time fields are collected along the way and validated together at the
 * end. MakeBodyHtml and MakeBody replay the same item list over that dictionary to render an HTML
 * or plain-text body, so they depend on FetchFromRequest having run first.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Controllers;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
    /// <summary>
    /// A DynamicObject, so views and controllers can read registered controls as dynamic members.
    /// Typed accessors and the string indexer give other ways to reach the same control dictionary.
    /// </summary>
    public class DynamicModel : DynamicObject
    {
        /// <summary>
        /// Request-key prefixes that CleanFormItemName strips. They are public and mutable, and are
        /// read on every call, so changing one changes how later field names are parsed.
        /// </summary>
        public static string ColumnsControlRequestKeyPrefix = "ColumnsControl";
        public static string SectionRequestKeyPrefix = "Section";
        public static string AttachmentRequestKeyPrefix = "Attachment";

        /// <summary>
        /// Every control created by ControlFactory receives this context and reads its posted
        /// values from it.
        /// </summary>
        private HttpContextBase _httpContext;
        /// <summary>
        /// The one store of controls, keyed by cleaned form names such as "main" rather than
        /// "ColumnsControl[main]". Values are of mixed types: simple form controls, columns
        /// controls, sections, attachments and work-time cost models.
        /// </summary>
        private Dictionary<string, object> _control;
        /// <summary>
        /// Stays null until FetchFromRequest decodes the posted item list. IsIncludedInBody and
        /// both body builders treat null as "nothing to render".
        /// </summary>
        private IEnumerable<DynamicFormItem> _formItems;

        public ResxResourceManager CustomResources;

        /// <summary>
        /// Starts as a fresh Guid. FetchFromRequest replaces it with the posted upload id, or with
        /// Guid.Empty when that id is missing or unparsable.
        /// </summary>
        public Guid TicketBodyGuid;

        private enum ModelStage { Init, Page, Process };

        public DynamicModel(HttpContextBase httpContext)
        {
            _httpContext = httpContext;
            _control = new Dictionary<string, object>();
            // The accessors share this instance's dictionary. Indexing one either returns an
            // existing control or creates and registers a new one.
            ColumnsControl = new TypedAccessor<ColumnsControl>(this);
            Section = new TypedAccessor<HdSection>(this);
            Attachment = new TypedAccessor<AttachmentsModel>(this);
            TicketBodyGuid = Guid.NewGuid();
            Cost = new TypedAccessor<WorkTimeCostModel>(this);

            // Looking up "HdSection1" creates and registers that section control during
            // construction. Its SectionId is then read dynamically to seed both FAQ sets.
            dynamic control = GetControl<HdSection>("HdSection1");
            FAQModelWrapper = new FAQModelWrapper
            {
                knowledgeFaqSet = new KnowledgeFAQSet(control.SectionId),
                newsFaqSet = new NewsFAQSet(control.SectionId)
            };
        }

        /// <summary>
        /// Loads a resource set named after the runtime type of creator, not after the declared
        /// parameter type.
        /// </summary>
        public void SetCustomResources(object creator)
        {
            string resxName = creator.GetType().Name;
            // The folder is the application base directory plus the creator's namespace with dots
            // turned into backslashes, with a fixed-length leading part of the namespace removed,
            // and then "\Resources". A namespace shorter than that fixed length makes Substring
            // throw ArgumentOutOfRangeException.
            string resxPath = AppDomain.CurrentDomain.BaseDirectory.ToString() + creator.GetType().Namespace.Replace(".", "\\").Substring(36) + "\\Resources";

            CustomResources = new ResxResourceManager(resxName, resxPath);
        }

        /// <summary>
        /// SetCustomResources must have been called first; otherwise CustomResources is null and
        /// this call throws.
        /// </summary>
        public string GetResource(string resourceName, CultureInfo cultureInfo = null)
        {
            return CustomResources.GetCurrentCultureString(resourceName, cultureInfo);
        }

        /// <summary>
        /// Validation problems are added to state rather than thrown, so one failing control does
        /// not stop the rest. A missing or empty field list is treated as a malformed post and
        /// throws InvalidOperationException.
        /// </summary>
        public void FetchFromRequest(ModelStateDictionary state)
        {
            // "__fields__" carries the JSON description of every form item, in display order. Both
            // the validation loop and the body builders use that order.
            string rawItems = _httpContext.Request.Params["__fields__"];
            if (string.IsNullOrEmpty(rawItems))
                throw new InvalidOperationException();

            Guid guid;
            if (Guid.TryParse(_httpContext.Request.Params["BodyHtmlUniqueidUploadId"], out guid))
                TicketBodyGuid = guid;
            else
                TicketBodyGuid = Guid.Empty;

            _formItems = Json.Decode<IEnumerable<DynamicFormItem>>(rawItems);
            if (_formItems == null || _formItems.Count() == 0)
                throw new InvalidOperationException();


            // Work time, travel time and travel distance are gathered across the loop. They are
            // validated together after it, as one WorkTimeCostModel.
            string timeText = "", travelTimeText = "";
            double? travelDistance = null;
            string prefix = "";

            // Only items of type Control are processed; labels pass through untouched and are used
            // only when rendering the body. A control type that no case matches is silently
            // ignored.
            foreach (DynamicFormItem item in _formItems)
            {
                try
                {
                    if (item.type == DynamicFormItem.Types.Control)
                    {
                        switch (item.ctrl)
                        {
                            case "text":
                                {
                                    dynamic fc = GetControl<string>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();

                                    // Work-time and travel-time text skip the required check;
                                    // their validation happens in the cost model after the loop.
                                    if (item.name.Contains("WorkTimeText"))
                                    {
                                        timeText = fc.Value.ToString();
                                        int indexStart = item.name.IndexOf('[');
                                        int indexEnd = item.name.IndexOf(']') - indexStart;
                                        // Takes the text between the first '[' and the first ']'.
                                        // For "WorkTimeText[abc]", '[' is at 12 and ']' at 16, so
                                        // indexEnd is 4 and Substring(13, 3) yields "abc". If
                                        // several work-time fields arrive, the last one sets the
                                        // prefix.
                                        prefix = item.name.Substring(indexStart + 1, indexEnd - 1);
                                        break;
                                    }

                                    if (item.name.Contains("TravelTimeText"))
                                    {
                                        travelTimeText = fc.Value.ToString();
                                        break;
                                    }

                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "number":
                                {
                                    dynamic fc = GetControl<int>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();
                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "double":
                                {
                                    dynamic fc = GetControl<double>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();

                                    // A travel distance is recorded even when empty, as null. It
                                    // then leaves the switch without the generic required check.
                                    if (item.name.Contains("TravelDistance"))
                                    {
                                        if (fc.HasValue)
                                            travelDistance = Convert.ToDouble(fc.Value);
                                        else
                                            travelDistance = null;

                                        break;
                                    }

                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "datetime":
                                {
                                    dynamic fc = GetControl<DateTime>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();
                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "columns-control":
                                {
                                    // Columns controls run their own fetch and required check.
                                    // Their errors are handled here instead of by the outer catch.
                                    dynamic c = GetControl<ColumnsControl>(CleanFormItemName(item.name));

                                    try
                                    {
                                        c.FetchFromRequest(state);
                                        c.CheckRequired();
                                    }
                                    catch (ValidationException ex)
                                    {
                                        // The exception's field name is used as given, with no
                                        // guessing of the request key.
                                        state.AddModelError(ex.Field, ex.Message);
                                    }
                                    catch (FormatException ex)
                                    {
                                        // An empty key makes a FormatException a model-level
                                        // error, not one tied to a field.
                                        state.AddModelError("", ex.Message);
                                    }
                                    break;
                                }

                            case "checkbox-list":
                                {
                                    dynamic fc = GetControl<CheckBoxListControl>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();
                                    // The allowed values come from the item description, not from
                                    // the request. They are assigned after the fetch has already
                                    // read the posted value.
                                    fc.PossibleValues = item.controls;
                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "radio-list":
                                {
                                    dynamic fc = GetControl<RadioButtonListControl>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();
                                    fc.PossibleValues = item.controls;
                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "custom-values":
                                {
                                    dynamic fc = GetControl<CustomValuesControl>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();
                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "checkbox":
                                {
                                    dynamic fc = GetControl<bool>(CleanFormItemName(item.name));
                                    fc.FetchFromRequest();
                                    CheckSimpleRequired(item, fc, state);
                                    break;
                                }

                            case "section":
                                {
                                    // A section only reads its posted data; it gets no required
                                    // check.
                                    dynamic s = GetControl<HdSection>(CleanFormItemName(item.name));
                                    s.FetchFromRequest();
                                    break;
                                }

                            case "upload":
                                {
                                    // This only makes sure an attachments control is registered
                                    // under the cleaned name, so MakeBody and the Attachment
                                    // accessor can find it later.
                                    dynamic a = GetControl<AttachmentsModel>(CleanFormItemName(item.name));
                                    break;
                                }

                        }
                    }
                }
                catch (ValidationException ex)
                {
                    // Maps the field name in the exception to a key the request really contains,
                    // either "name" or "[name]", so the error lands next to the matching input.
                    string field = GuessRequestParamKey(ex.Field);
                    state.AddModelError(field, ex.Message);
                }
            }

            // The cost model is built only if at least one of the three work-time inputs was
            // posted. It is keyed by the bracket prefix captured above, or by "" if no work-time
            // field appeared.
            if (!string.IsNullOrEmpty(timeText) || !string.IsNullOrEmpty(travelTimeText) || travelDistance != null)
            {
                dynamic wtc = GetControl<WorkTimeCostModel>(prefix);
                wtc.TravelTimeText = travelTimeText;
                wtc.WorkTimeText = timeText;
                wtc.TravelDistance = travelDistance;

                try
                {
                    // Full validation runs only when TryValidate returns true. Any
                    // ValidationException from either call is caught below.
                    if (wtc.TryValidate())
                    {
                        wtc.Validate();
                    }
                }
                catch (ValidationException ex)
                {
                    // A field such as "Cost.WorkTimeText" with prefix "p1" becomes
                    // "Cost[p1].WorkTimeText", matching the posted input name. Fields without
                    // exactly one dot produce no model error.
                    string[] fieldPrefix = ex.Field.Split('.');
                    if (fieldPrefix.Length == 2)
                    {
                        state.AddModelError(fieldPrefix[0] + "[" + prefix + "]." + fieldPrefix[1], ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Compares against cleaned names, so "ColumnsControl[main]" counts as "main". Returns
        /// false until FetchFromRequest has run.
        /// </summary>
        internal bool IsIncludedInBody(string name)
        {
            if (_formItems == null)
                return false;

            return _formItems.Any(dfi => CleanFormItemName(dfi.name) == name && dfi.includeInBody);
        }

        /// <summary>
        /// Adds an error under the raw item name, using the item's own required message. This
        /// happens when the item is required and the control has no value, or when the value is a
        /// string that is empty. Whitespace-only text counts as filled.
        /// </summary>
        private static void CheckSimpleRequired(DynamicFormItem item, SimpleFormControl fc, ModelStateDictionary state)
        {
            if (item.IsRequired && ((!fc.HasValue) || (
                fc.Value.GetType() == typeof(string) && string.IsNullOrEmpty(fc.Value.ToString())
            )))
            {
                state.AddModelError(item.name, item.required);
            }
        }

        /// <summary>
        /// Builds the HTML body from the items marked includeInBody, in posted order. Labels and
        /// control texts are HTML-encoded and end with ": " and no line break, so the following
        /// value stays on the same line.
        /// </summary>
        internal void MakeBodyHtml(StringBuilder sb)
        {
            if (_formItems != null)
            {
                foreach (DynamicFormItem item in _formItems)
                {
                    if (item.includeInBody)
                    {
                        if (item.type == DynamicFormItem.Types.Label)
                        {
                            sb.Append(StringLib.HtmlEncode2(item.text.Trim(), true));
                            sb.Append(": ");
                        }
                        else if (item.type == DynamicFormItem.Types.Control)
                        {
                            // Every included control must already be in the dictionary, which
                            // normally means FetchFromRequest created it; otherwise body building
                            // stops with InvalidOperationException.
                            if (!_control.ContainsKey(CleanFormItemName(item.name)))
                                throw new InvalidOperationException();

                            object target = _control[CleanFormItemName(item.name)];

                            if (target is SimpleFormControl)
                            {
                                if (!string.IsNullOrEmpty(item.text))
                                {
                                    sb.Append(StringLib.HtmlEncode2(item.text.Replace("\n", "").Trim(), true));
                                    sb.Append(": ");
                                }
                                ((SimpleFormControl)target).AppendToBodyHtml(sb, true);
                            }
                            else if (target is ColumnsControl)
                            {
                                // Each column becomes its own "Title: value<br>" line. Account and
                                // device values use their prepared string, custom-value columns
                                // use their display value, and every other value is formatted by
                                // column type below.
                                foreach (ColumnValue value in ((ColumnsControl)target).Values)
                                {
                                    sb.Append(StringLib.HtmlEncode2(value.Column.LocalizedTitle + ": ",true));

                                    string val = "";

                                    if (value is ColumnsControl.TicketRelatedAccountColumnValue)
                                    {
                                        val = ((ColumnsControl.TicketRelatedAccountColumnValue)value).stringValue;
                                    }
                                    else if (value is ColumnsControl.DeviceColumnValue)
                                    {
                                        val = ((ColumnsControl.DeviceColumnValue)value).stringValue;
                                    }
                                    else if (value is ColumnValueWithCustom)
                                    {
                                        val = ((ColumnValueWithCustom)value).DisplayValue;
                                    }
                                    else if (value != null)
                                    {
                                        if (value.Value != null)
                                        {
                                            if (value.Column?.ColumnType == tColumn.ColumnTypeValue.User)
                                            {
                                                // A user column stores a person id. A missing person
                                                // gives a null value.
                                                val = tPerson.Get((int)value.Value)?.sPerson;
                                            }
                                            else if (value.Column?.ColumnType == tColumn.ColumnTypeValue.Date)
                                            {
                                                // Date columns use the short date pattern "d" of the
                                                // current culture. Other DateTime values are first
                                                // converted with ToUserLocal and keep their time
                                                // part.
                                                val = ((DateTime)value.Value).ToString("d");
                                            }
                                            else if (value.Value is DateTime)
                                            {
                                                val = ((DateTime)value.Value).ToUserLocal().ToString();
                                            }
                                            else
                                            {
                                                val = value.Value.ToString();
                                            }
                                        }
                                        else
                                        {
                                            val = "";
                                        }
                                    }

                                    // Logical columns print the localized Yes only when the text
                                    // is "true" in any letter case. Any other text, including
                                    // empty, prints No.
                                    if (value.Column.ColumnType == tColumn.ColumnTypeValue.Logical)
                                    {
                                        if (val.ToLower() == "true")
                                        {
                                            val = Localization.Yes;
                                        } 
                                        else
                                        {
                                            val = Localization.No;
                                        }
                                    }
                                    sb.Append(StringLib.HtmlEncode2(val,true) + "<br>");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plain-text twin of MakeBodyHtml. It follows the same item walk and value formatting, but
        /// with no HTML encoding and with "\r\n" after each column value instead of "&lt;br&gt;".
        /// </summary>
        internal void MakeBody(StringBuilder sb)
        {
            if (_formItems != null)
            {
                foreach (DynamicFormItem item in _formItems)
                {
                    if (item.includeInBody)
                    {
                        if (item.type == DynamicFormItem.Types.Label)
                        {
                            sb.Append(item.text.Trim());
                            sb.Append(": ");
                        }
                        else if (item.type == DynamicFormItem.Types.Control)
                        {
                            // As in the HTML version, an included control that was never
                            // registered throws InvalidOperationException.
                            if (!_control.ContainsKey(CleanFormItemName(item.name)))
                                throw new InvalidOperationException();

                            object target = _control[CleanFormItemName(item.name)];

                            if (target is SimpleFormControl)
                            {
                                if (!string.IsNullOrEmpty(item.text))
                                {
                                    sb.Append(item.text.Replace("\n", "").Trim());
                                    sb.Append(": ");
                                }
                                ((SimpleFormControl)target).AppendToBody(sb);
                            }
                            else if (target is ColumnsControl)
                            {
                                foreach (ColumnValue value in ((ColumnsControl)target).Values)
                                {
                                    sb.Append(value.Column.LocalizedTitle + ": ");

                                    string val = "";

                                    if (value is ColumnsControl.TicketRelatedAccountColumnValue)
                                    {
                                        val = ((ColumnsControl.TicketRelatedAccountColumnValue)value).stringValue;
                                    }
                                    else if (value is ColumnsControl.DeviceColumnValue)
                                    {
                                        val = ((ColumnsControl.DeviceColumnValue)value).stringValue;
                                    }
                                    else if (value is ColumnValueWithCustom)
                                    {
                                        val = ((ColumnValueWithCustom)value).DisplayValue;
                                    }
                                    else if (value != null)
                                    {
                                        if (value.Value != null)
                                        {
                                            if (value.Column?.ColumnType == tColumn.ColumnTypeValue.User)
                                            {
                                                val = tPerson.Get((int)value.Value)?.sPerson;
                                            }
                                            else if (value.Column?.ColumnType == tColumn.ColumnTypeValue.Date)
                                            {
                                                val = ((DateTime)value.Value).ToString("d");
                                            }
                                            else if (value.Value is DateTime)
                                            {
                                                val = ((DateTime)value.Value).ToUserLocal().ToString();
                                            }
                                            else
                                            {
                                                val = value.Value.ToString();
                                            }
                                        }
                                        else
                                        {
                                            val = "";
                                        }
                                    }
                                    // Same rule as in the HTML body: only "true", in any case,
                                    // becomes Yes.
                                    if (value.Column.ColumnType == tColumn.ColumnTypeValue.Logical)
                                    {
                                        if (val.ToLower() == "true")
                                        {
                                            val = Localization.Yes;
                                        }
                                        else
                                        {
                                            val = Localization.No;
                                        }
                                    }
                                    sb.Append(val + "\r\n");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a request key into a dictionary key by taking the first bracketed name after an
        /// optional known prefix. For example, "[x]" gives "x", "ColumnsControl[main]" gives
        /// "main", and "Section[s1].Foo" gives "s1", because only the start is anchored. Any other
        /// name, or a null or empty one, is returned unchanged.
        /// </summary>
        private static string CleanFormItemName(string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
                return itemName;

            Match m = null;

            if ((m = Regex.Match(itemName, @"^\[(?<name>[^\]]+)\]")).Success)
            {
                return m.Groups["name"].Value;
            }

            if ((m = Regex.Match(itemName, @"^" + ColumnsControlRequestKeyPrefix + @"\[(?<name>[^\]]+)\]")).Success)
            {
                return m.Groups["name"].Value;
            }

            if ((m = Regex.Match(itemName, @"^" + SectionRequestKeyPrefix + @"\[(?<name>[^\]]+)\]")).Success)
            {
                return m.Groups["name"].Value;
            }

            if ((m = Regex.Match(itemName, @"^" + AttachmentRequestKeyPrefix + @"\[(?<name>[^\]]+)\]")).Success)
            {
                return m.Groups["name"].Value;
            }

            return itemName;
        }

        /// <summary>
        /// Gives strongly typed indexed access, such as model.Section["s1"], to the shared
        /// dictionary. A name already registered under another type throws InvalidCastException
        /// instead of being replaced.
        /// </summary>
        public class TypedAccessor<T> where T : class
        {
            private DynamicModel _m;
            public TypedAccessor(DynamicModel m) { _m = m; }

            public T this[string idx]
            {
                get
                {
                    if (_m._control.ContainsKey(idx))
                    {
                        if (_m._control[idx] is T)
                            return _m._control[idx] as T;
                        else
                            throw new InvalidCastException();
                    }
                    else
                        return (dynamic)_m.ControlFactory(typeof(T), idx);
                }
            }
        }

        public dynamic GetControl<T>(string name)
        {
            return GetControl(typeof(T), name);
        }

        /// <summary>
        /// Returns whatever object is already registered under the name, even if it is not of type
        /// t. Only unknown names are built from t.
        /// </summary>
        public object GetControl(Type t, string name)
        {
            if (_control.ContainsKey(name))
                return _control[name];
            else
                return ControlFactory(t, name);
        }

        /// <summary>
        /// Builds the control matching the requested type and registers it under name; a second
        /// registration of the same name would make Dictionary.Add throw. Most simple controls get
        /// Init before registration. Any type not listed throws NotSupportedException with the type
        /// name.
        /// </summary>
        private object ControlFactory(Type t, string name)
        {
            if (IsSimpleType(t))
            {
                SimpleFormControl sfc = null;

                if (t == typeof(int))
                {
                    // Int, double and bool all become non-nullable simple controls. IsSimpleType
                    // guarantees that one of these three branches assigns sfc.
                    sfc = new SimpleNonnullableFormControl<int>(name, _httpContext);
                }
                else if (t == typeof(double))
                {
                    sfc = new SimpleNonnullableFormControl<double>(name, _httpContext);
                }
                else if (t == typeof(bool))
                {
                    sfc = new SimpleNonnullableFormControl<bool>(name, _httpContext);
                }
                sfc.Init();
                _control.Add(name, sfc);
                return sfc;
            }
            else if (t == typeof(string))
            {
                SimpleFormControl sfc = new SimpleStringFormControl(name, _httpContext);
                sfc.Init();
                _control.Add(name, sfc);
                return sfc;
            }
            else if (t == typeof(DateTime))
            {
                SimpleFormControl sfc = new SimpleDateTimeFormControl(name, _httpContext);
                sfc.Init();
                _control.Add(name, sfc);
                return sfc;
            }
            else if (t == typeof(ColumnsControl))
            {
                ColumnsControl colC = new ColumnsControl(name, _httpContext);
                _control.Add(name, colC);
                return colC;
            }
            else if (t == typeof(HdSection))
            {
                // Sections are created with their third constructor flag set to true.
                HdSection colC = new HdSection(name, _httpContext, true);
                _control.Add(name, colC);
                return colC;
            }
            else if (t == typeof(AttachmentsModel))
            {
                AttachmentsModel attach = new AttachmentsModel(name, _httpContext);
                _control.Add(name, attach);
                return attach;
            }
            else if (t == typeof(RadioButtonListControl))
            {
                SimpleFormControl sfc = new RadioButtonListControl(name, _httpContext);
                sfc.Init();
                // Unlike the other list controls, a radio list reads its posted value as soon as
                // it is created.
                sfc.FetchFromRequest();
                _control.Add(name, sfc);
                return sfc;
            }
            else if (t == typeof(CheckBoxListControl))
            {
                SimpleFormControl sfc = new CheckBoxListControl(name, _httpContext);
                sfc.Init();
                _control.Add(name, sfc);
                return sfc;
            }
            else if (t == typeof(CustomValuesControl))
            {
                SimpleFormControl sfc = new CustomValuesControl(name, _httpContext);
                sfc.Init();
                _control.Add(name, sfc);
                return sfc;
            }
            else if (t == typeof(WorkTimeCostModel))
            {
                // The cost model takes neither name nor context; FetchFromRequest fills its
                // properties directly.
                WorkTimeCostModel cost = new WorkTimeCostModel();
                _control.Add(name, cost);
                return cost;
            }
            else
            {
                throw new NotSupportedException(t.Name);
            }
        }

        /// <summary>
        /// Read-only lookup by dictionary key. Simple controls are unwrapped to their current
        /// Value; other controls are returned as objects; unknown names give null rather than
        /// creating a control.
        /// </summary>
        public object this[string idx]
        {
            get
            {
                if (_control.ContainsKey(idx))
                {
                    object val = _control[idx];
                    if (val is SimpleFormControl)
                        return ((SimpleFormControl)val).Value;
                    else
                        return val;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Dynamic member access returns the control object itself, not its value, and never
        /// creates one. Returning false for an unknown name makes the dynamic binder throw at the
        /// call site.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            string name = binder.Name;
            if (_control.ContainsKey(name))
            {
                result = _control[name];
                return true;
            }
            else
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Lazily filters the dictionary on each enumeration, so controls registered later are
        /// included.
        /// </summary>
        internal IEnumerable<ColumnsControl> ColumnsControls
        {
            get
            {
                return _control.Values.Where(o => o is ColumnsControl).Select(o => (ColumnsControl)o);
            }
        }

        public TypedAccessor<AttachmentsModel> Attachment { get; private set; }

        public TypedAccessor<ColumnsControl> ColumnsControl { get; private set; }

        public TypedAccessor<HdSection> Section { get; private set; }

        public TypedAccessor<WorkTimeCostModel> Cost { get; private set; }

        public FAQModelWrapper FAQModelWrapper { get; private set; }

        private static bool IsSimpleType(Type t)
        {
            return t == typeof(int) || t == typeof(double) || t == typeof(bool);
        }

        /// <summary>
        /// Instance shortcut that uses this model's request context.
        /// </summary>
        public string GuessRequestParamKey(string name)
        {
            return GuessRequestParamKey(_httpContext, name);
        }

        /// <summary>
        /// Chooses between the plain key and the bracketed key "[name]". The plain key wins if the
        /// request has it. The bracketed form is chosen when "[name]" is posted, or when only its
        /// ".Date" part is. Otherwise the name is returned unchanged.
        /// </summary>
        public static string GuessRequestParamKey(HttpContextBase httpContext, string name)
        {
            if (httpContext.Request.Params[name] != null)
                return name;

            // deskriptory nebo složité objekty se poznají

            if (httpContext.Request.Params["[" + name + "]"] != null || httpContext.Request.Params.AllKeys.Contains("[" + name + "].Date"))
                return "[" + name + "]";

            return name;
        }

        /// <summary>
        /// Checks for one specific sub-key: it returns "[name]" when "[name].param" was posted, and
        /// null otherwise. Unlike the two-argument overload, a miss gives null, not the original
        /// name.
        /// </summary>
        public static string GuessRequestParamKey(HttpContextBase httpContext, string name, string param)
        {
            if (httpContext.Request.Params["[" + name + "]" + "." + param] != null)
                return "[" + name + "]";
            return null;
        }
    }
}
