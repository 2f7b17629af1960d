/*
 * Models the items of a dynamic form and the controls that each read one field from an HTTP
 * request and write its value into a plain-text or HTML body. Each control keeps its value in a
 * private field and finds the request parameter that holds it through
 * DynamicModel.GuessRequestParamKey. It parses that value in FetchFromRequest and throws
 * ValidationException for input it rejects. AppendToBody and AppendToBodyHtml then render the
 * value, turning list and radio keys into labels through PossibleValues and custom column values
 * into text through ColumnValueWithCustom. Init resets a control, and the Value setter lets a
 * caller fill it without a request.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Exceptions;
using Mimerex.API.Utils;
using Mimerex.Global;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Settings;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;



namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Custom
{
    public class DynamicFormItem
    {
        public class Types
        {
            /// <summary>
            /// Unlike the ControlTypes constants, these are static fields and not const, so they
            /// can be reassigned at runtime.
            /// </summary>
            public static string Label = "label";
            public static string Control = "control";
        }

        public class ControlTypes
        {
            public const string Text = "text";
            public const string Number = "number";
            public const string Double = "double";
            public const string DateTime = "datetime";
            public const string CheckboxList = "checkbox-list";
            public const string RadioList = "radio-list";
            public const string CustomValues = "custom-values";
            public const string ColumnsControl = "columns-control";
            public const string Checkbox = "checkbox";
            public const string Section = "section";
            public const string Upload = "upload";
        }

        public string type;
        public string ctrl;
        public string name;
        public string required;
        public string text;
        public bool includeInBody;
        public int? column;
        public IDictionary<string, string> controls;
        /// <summary>
        /// Any non-null required string, even an empty one, marks the item as required.
        /// </summary>
        public bool IsRequired { get { return required != null; } }
    }

    /// <summary>
    /// Base for one form field bound to a request: subclasses parse the posted text in
    /// FetchFromRequest and render it with the two Append methods.
    /// </summary>
    public abstract class SimpleFormControl
    {
        protected string _name;
        protected HttpContextBase _httpContext;
        protected string _requestKey;

        public abstract Object Value { get; set; }
        /// <summary>
        /// Renders through the HTML writer but without the trailing &lt;br&gt;, so the result is
        /// only the value's markup.
        /// </summary>
        public virtual string HtmlValue { get
            {
                var builder = new StringBuilder();
                AppendToBodyHtml(builder, false);
                return builder.ToString();
            } }
        /// <summary>
        /// True when DynamicModel.GuessRequestParamKey finds a CustomFormHtml key for this field;
        /// it is evaluated against the request on every access.
        /// </summary>
        public bool IsHtml { get { return DynamicModel.GuessRequestParamKey(_httpContext, _name, "CustomFormHtml") != null; } }
        public abstract bool HasValue { get; }
        public abstract void Init();
        public abstract void FetchFromRequest();
        public abstract void AppendToBody(StringBuilder sb);
        public abstract void AppendToBodyHtml(StringBuilder sb, bool appendBr = true);

        public SimpleFormControl(string name, HttpContextBase httpContext)
        {
            _name = name;
            _httpContext = httpContext;
        }

        /// <summary>
        /// Must run before Request.Params is read, because _requestKey stays null until it is set
        /// here.
        /// </summary>
        protected void GuessRequestParamKey()
        {
            _requestKey = DynamicModel.GuessRequestParamKey(_httpContext, _name);
        }
    }

    /// <summary>
    /// Holds an int, double or bool field as a boxed value; null means nothing was posted.
    /// </summary>
    public class SimpleNonnullableFormControl<T> : SimpleFormControl where T : struct
    {
        private Object _value;

        public SimpleNonnullableFormControl(string name, HttpContextBase httpContext)
            : base(name, httpContext)
        {
            _value = null;
        }

        public override Object Value
        {
            // Unboxing a null object to T? yields null, so an empty control reads as null instead
            // of throwing.
            get { return (T?)_value; }
            set
            {
                // A boxed T? is either null or a boxed T, so null fails both tests and cannot be
                // assigned here.
                if (value is T || value is T?)
                {
                    _value = value;
                }
                else
                    throw new ArgumentException("value");
            }
        }

        /// <summary>
        /// Leaves the value alone, so a value that was fetched earlier survives Init.
        /// </summary>
        public override void Init()
        {
        }

        public override void FetchFromRequest()
        {
            GuessRequestParamKey();
            // A missing parameter clears the value, so HasValue becomes false.
            if (_httpContext.Request.Params[_requestKey] == null)
            {
                _value = null;
            }
            else
            {
                string valueString = _httpContext.Request.Params[_requestKey];
                // For a T other than int, double or bool, a posted value is not parsed and the
                // previous value stays.
                if (typeof(T) == typeof(int))
                {
                    int value;
                    if (!Int32.TryParse(valueString, out value))
                        throw new ValidationException(_name, Localization.EnterNumberInRightFormatSentence, "");
                    else
                        _value = value;
                }
                else if (typeof(T) == typeof(double))
                {
                    // When the key contains TravelDistance, an unparseable string does not throw:
                    // TryParse leaves value at 0, and 0 is stored.
                    double value;
                    // hack for the TravelDistance field and a different localization (Numeric.decimalSeparator)
                    if (!Double.TryParse(valueString, out value) && !_requestKey.Contains("TravelDistance"))
                        throw new ValidationException(_name, Localization.EnterNumberInRightFormatSentence, "");
                    else
                        _value = value;
                }
                else if (typeof(T) == typeof(bool))
                {
                    bool value;
                    // Only the text returned by GetFirstInSplit(',') is parsed. On failure
                    // TryParse leaves value false, so the stored result is false either way; for
                    // example, "on" becomes false.
                    if (Boolean.TryParse(valueString.GetFirstInSplit(','), out value) == false)
                        _value = false;
                    _value = value;
                }
            }
        }

        public override bool HasValue
        {
            get { return ((T?)_value).HasValue; }
        }

        /// <summary>
        /// Numbers use their default ToString and bools the localized Yes/No text. A line break is
        /// written even when there is no value, so the field keeps its own line.
        /// </summary>
        public override void AppendToBody(StringBuilder sb)
        {
            if (HasValue)
            {
                if (typeof(T) == typeof(int) || typeof(T) == typeof(double))
                {
                    sb.Append(((T?)_value).Value);
                }
                else if (typeof(T) == typeof(bool))
                {
                    if (((bool?)_value).Value)
                        sb.Append(Localization.Yes);
                    else
                        sb.Append(Localization.No);
                }
            }
            sb.AppendLine();
        }

        /// <summary>
        /// Numbers and Yes/No text need no HTML encoding. With appendBr false nothing follows the
        /// value, which is how HtmlValue gets bare text.
        /// </summary>
        public override void AppendToBodyHtml(StringBuilder sb, bool appendBr = true)
        {
            if (HasValue)
            {
                if (typeof(T) == typeof(int) || typeof(T) == typeof(double))
                {
                    sb.Append(((T?)_value).Value);
                }
                else if (typeof(T) == typeof(bool))
                {
                    if (((bool?)_value).Value)
                        sb.Append(Localization.Yes);
                    else
                        sb.Append(Localization.No);
                }
            }
            if (appendBr)
                sb.AppendLine("<br>");
        }
    }

    /// <summary>
    /// Free-text field whose raw posted string is stored unchanged; null means nothing was posted.
    /// </summary>
    public class SimpleStringFormControl : SimpleFormControl
    {
        protected string _value;

        public SimpleStringFormControl(string name, HttpContextBase httpContext) : base(name, httpContext)
        {
            _value = null;
        }

        public override Object Value
        {
            get { return _value; }
            set
            {
                if (value is string)
                {
                    _value = (string)value;
                }
                else
                    throw new ArgumentException("value");
            }
        }

        public override bool HasValue
        {
            // Outside HTML mode only null counts as empty, so a posted empty string still has a
            // value. In HTML mode an empty string counts as no value.
            get { return !IsHtml && _value != null || IsHtml && _value != ""; }
        }

        public override void Init()
        {
            _value = null;
        }

        public override void FetchFromRequest()
        {
            GuessRequestParamKey();
            // Stores the raw parameter, which is null when the key is absent.
            _value = _httpContext.Request.Params[_requestKey];
        }

        public override void AppendToBody(StringBuilder sb)
        {
            // A null value writes nothing, not even the line break the number control always
            // writes.
            if (_value == null)
                return;

            // the value may contain new lines; if it does and the body does not end with a new line yet, one is added
            if (_value.Contains(Environment.NewLine) && !sb.ToString().EndsWith(Environment.NewLine))
                sb.AppendLine();
            sb.AppendLine(_value);
        }

        public override void AppendToBodyHtml(StringBuilder sb, bool appendBr = true)
        {
            if (_value == null)
                return;
            string br = appendBr ? "<br>" : string.Empty;
            // As in AppendToBody, a multi-line value starts on a fresh line. The test looks for
            // Environment.NewLine, so a value broken only by bare \n does not trigger it.
            if (_value.Contains(Environment.NewLine) && !sb.ToString().EndsWith(Environment.NewLine))
                sb.AppendLine(br);
            // HTML-mode input keeps its markup after StringLib.StripJavaScript removes scripts;
            // other input is encoded so it shows as text.
            if (IsHtml)
                sb.AppendLine(StringLib.StripJavaScript(_value) + br);
            else
                sb.AppendLine(StringLib.HtmlEncode2(_value) + br);
        }
    }

    /// <summary>
    /// Date/time field backed by CustomDateTimeModel, which reads the posted value and checks its
    /// format.
    /// </summary>
    public class SimpleDateTimeFormControl : SimpleFormControl
    {
        private CustomDateTimeModel _value;

        public SimpleDateTimeFormControl(string name, HttpContextBase httpContext) : base(name, httpContext)
        {
            _value = new CustomDateTimeModel();
        }

        public override Object Value
        {
            // Returns a boxed DateTime when set, otherwise a null DateTime?.
            get { return _value.HasValue ? _value.Value : (DateTime?)null; }
            set
            {
                // Values of any other type are ignored without an exception. This includes null,
                // which matches none of the is tests.
                if (value is DateTime)
                {
                    _value.Value = (DateTime?)value;
                    return;
                }
                if (value is DateTime?)
                {
                    _value.Value = (DateTime?)value;
                    return;
                }
                if (value is CustomDateTimeModel)
                {
                    _value.Value = ((CustomDateTimeModel)value).Value;
                    return;
                }
            }
        }

        public override bool HasValue
        {
            get { return _value.HasValue; }
        }

        public override void Init()
        {
            _value = new CustomDateTimeModel();
        }

        public override void FetchFromRequest()
        {
            // Clearing first makes the Validate call in the last branch do nothing, because
            // Validate skips a null model.
            _value = null;
            // Looks the field up under its plain name and then under the bracketed name, for
            // example "Due" and then "[Due]". The first lookup that yields a value sets
            // _requestKey and is validated, throwing ValidationException if the value is
            // malformed.
            CustomDateTimeModel value = new CustomDateTimeModel(_httpContext, _name);
            if (value.HasValue)
            {
                _requestKey = _name;
                _value = value;
                Validate();
            }
            else
            {
                value = new CustomDateTimeModel(_httpContext, "[" + _name + "]");
                if (value.HasValue)
                {
                    _requestKey = "[" + _name + "]";
                    _value = value;
                    Validate();
                }
                else
                {
                    Validate();
                    _requestKey = _name;
                    // When neither key is present, the control ends with an empty model.
                    _value = new CustomDateTimeModel();
                }
            }
        }

        public override void AppendToBody(StringBuilder sb)
        {
            // An invalid model writes nothing at all, not even a line break.
            if (_value.Validate())
            {
                if (_value.HasValue)
                {
                    // Stored values are converted with ToUserLocal before formatting, and the
                    // format follows the current culture.
                    DateTime value = _value.Value.Value.ToUserLocal();
                    // a field with date and time that previously held only a date keeps showing only the date
                    string str = _value.ShowOnlyDate ? value.ToShortDateString() : value.ToString();
                    sb.AppendLine(str);
                }
                else
                    sb.AppendLine();
            }
        }

        public override void AppendToBodyHtml(StringBuilder sb, bool appendBr = true)
        {
            if (_value.Validate())
            {
                if (_value.HasValue)
                {
                    DateTime value = _value.Value.Value.ToUserLocal();
                    // a field with date and time that previously held only a date keeps showing only the date
                    string str = _value.ShowOnlyDate ? value.ToShortDateString() : value.ToString();
                    sb.AppendLine(StringLib.HtmlEncode2(str));
                }
                // Valid models get the <br> even without a value, so an empty date keeps its row.
                if (appendBr)
                    sb.AppendLine("<br>");

            }
        }

        /// <summary>
        /// Throws only for a non-null model that fails its own check.
        /// </summary>
        private void Validate()
        {
            if (_value != null && !_value.Validate())
                throw new ValidationException(_name, Localization.EnterDateInRightFormat, "");
        }

    }

    /// <summary>
    /// Multi-select field: the value is a list of keys, and PossibleValues maps each key to its
    /// display label.
    /// </summary>
    public class CheckBoxListControl : SimpleFormControl
    {
        public List<String> _value;

        public CheckBoxListControl(string name, HttpContextBase httpContext) : base(name, httpContext)
        {
            _value = new List<string>();
        }

        public override Object Value
        {
            get { return _value; }
            set
            {
                if (value is string)
                {
                    // A string is split on commas. An empty string becomes one empty key, so
                    // HasValue is true even though that key matches no label.
                    _value = new List<string>(((string)value).Split(','));
                    return;
                }
                else if (value is IEnumerable<string>)
                {
                    _value = new List<string>((IEnumerable<string>)value);
                    return;
                }
                else
                    throw new ArgumentException("value");
            }
        }

        public IDictionary<string, string> PossibleValues { get; set; }

        public override bool HasValue
        {
            get { return _value.Count > 0; }
        }

        public override void Init()
        {
            _value = new List<string>();
        }

        public override void FetchFromRequest()
        {
            GuessRequestParamKey();
            string requestValue = _httpContext.Request.Params[_requestKey];
            // The selections are posted as one comma-joined string: "2,5" gives keys 2 and 5, and
            // null or empty gives an empty list.
            if (String.IsNullOrEmpty(requestValue))
                _value = new List<string>();
            else
                _value = new List<string>(requestValue.Split(','));
        }

        public override void AppendToBody(StringBuilder sb)
        {
            // Selections start on a new line below the field text, and keys missing from
            // PossibleValues are skipped. For example, keys 2 and 5 with labels "Red" and "Blue\n"
            // write "- Red" and "- Blue". PossibleValues must be set whenever there are
            // selections, or the lookup throws NullReferenceException.
            if (HasValue)
            {
                sb.AppendLine();
                foreach (string value in _value)
                {
                    if (PossibleValues.ContainsKey(value))
                    {
                        sb.Append("- ");
                        sb.AppendLine(PossibleValues[value].Replace("\n", "").Trim());
                    }
                }
            }
        }

        public override void AppendToBodyHtml(StringBuilder sb, bool appendBr = true)
        {
            if (HasValue)
            {
                // appendBr controls only the leading break; each listed item still ends with its
                // own <br>.
                if(appendBr)
                    sb.AppendLine("<br>");
                foreach (string value in _value)
                {
                    if (PossibleValues.ContainsKey(value))
                    {
                        sb.Append("- ");
                        sb.AppendLine(StringLib.HtmlEncode2(PossibleValues[value].Replace("\n", "").Trim()) + "<br>");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Single-choice field: the posted string is a key, rendered as its label from PossibleValues.
    /// </summary>
    public class RadioButtonListControl : SimpleStringFormControl
    {
        public RadioButtonListControl(string name, HttpContextBase httpContext) : base(name, httpContext)
        {
        }

        public IDictionary<string, string> PossibleValues { get; set; }

        public override void AppendToBody(StringBuilder sb)
        {
            // When there is no value or the key has no label, an empty line is written so the
            // field keeps its row.
            if (HasValue)
                if (PossibleValues.ContainsKey(_value))
                    sb.AppendLine(PossibleValues[_value].Replace("\n", "").Trim());
                else
                    sb.AppendLine();
            else
                sb.AppendLine();
        }

        public override void AppendToBodyHtml(StringBuilder sb, bool appendBr = true)
        {
            if (HasValue)
                if (PossibleValues.ContainsKey(_value))
                    sb.AppendLine(StringLib.HtmlEncode2(PossibleValues[_value].Replace("\n", "").Trim()));
            // A key with no label writes no text, only the optional <br>.
            if(appendBr)
                sb.AppendLine("<br>");
        }
    }

    /// <summary>
    /// Field bound to a database column: the column's SqlDbType decides whether the value is stored
    /// as an int or a string, and ColumnValueWithCustom turns it into display text.
    /// </summary>
    public class CustomValuesControl : SimpleFormControl
    {
        private Type _determinedType;
        private Object _value;
        private int _columnId;

        public CustomValuesControl(string name, HttpContextBase httpContext) : base(name, httpContext)
        {
            this.ColumnId = 0;
        }

        public int ColumnId
        {
            get { return _columnId; }
            set
            {
                _columnId = value;
                // The type is set only when the id is positive and tColumn.GetById resolves it.
                // Int columns give int and every other DbType gives string; otherwise the earlier
                // type stays.
                if (_columnId > 0)
                {
                    tColumn coldef = tColumn.GetById(_columnId);
                    if (coldef != null)
                    {
                        if (coldef.DbType == SqlDbType.Int)
                            _determinedType = typeof(int);
                        else
                            _determinedType = typeof(string);
                    }
                }
            }
        }

        public override Object Value
        {
            get { return _value; }
            set
            {
                // While no type is set, any int, int? or string is accepted and sets the type.
                // Once the type is set, values of the other type and null are dropped without an
                // exception.
                if (_determinedType == null
                    || _determinedType == typeof(int) && (value is int || value is int?)
                    || _determinedType == typeof(string) && value is string)
                {
                    if (value is int)
                    {
                        _determinedType = typeof(int);
                        _value = (int)value;
                        return;
                    }
                    if (value is int?)
                    {
                        _determinedType = typeof(int);
                        _value = (int?)value;
                        return;
                    }
                    if (value is string)
                    {
                        _determinedType = typeof(string);
                        _value = (string)value;
                        return;
                    }
                }
            }
        }

        public override bool HasValue
        {
            get
            {
                // With no type set, the control reports that it has a value, so the Append methods
                // still render it.
                if (_determinedType == null)
                    return true;
                else if (_determinedType == typeof(int))
                    return ((int?)_value).HasValue;
                else if (_determinedType == typeof(string))
                    return !String.IsNullOrEmpty((string)_value);
                else
                    return true;
            }
        }

        public override void Init()
        {
            _value = null;
            // Clearing the type lets the next Value or ColumnId assignment choose it again.
            _determinedType = null;
        }

        public override void FetchFromRequest()
        {
            GuessRequestParamKey();
            // The column id comes from a second parameter named after the value key plus
            // ".ColumnId". If that parameter is missing or not an integer, nothing changes.
            string indexString = _httpContext.Request.Params[_requestKey + ".ColumnId"];
            int index;
            if (!String.IsNullOrEmpty(indexString) && Int32.TryParse(indexString, out index))
            {
                // Setting ColumnId first fixes the type used to parse the value. For example, with
                // Field.ColumnId=7 for an Int column, Field=3 stores 3, an empty Field stores
                // null, and Field=x throws FormatException.
                this.ColumnId = index;
                string valueString = _httpContext.Request.Params[_requestKey];
                if (_determinedType == typeof(int))
                {
                    if (String.IsNullOrEmpty(valueString))
                        _value = null;
                    else if (Int32.TryParse(valueString, out index))
                        _value = index;
                    else
                        throw new FormatException("TOOD");
                }
                else
                    _value = valueString;
            }
        }

        public override void AppendToBody(StringBuilder sb)
        {
            if (HasValue)
            {
                // Int values are indexes that ColumnValueWithCustom.GetIndexedValue turns into
                // text; string values go through GetStringValue.
                if (_determinedType == typeof(int))
                {
                    tColumn.GetById(_columnId);
                    sb.AppendLine(ColumnValueWithCustom.GetIndexedValue(((int?)_value).Value));
                }
                else
                    sb.AppendLine(ColumnValueWithCustom.GetStringValue((string)_value));
            }
            else
                sb.AppendLine();
        }

        public override void AppendToBodyHtml(StringBuilder sb, bool appendBr = true)
        {
            if (HasValue)
            {
                if (_determinedType == typeof(int))
                {
                    tColumn.GetById(_columnId);
                    sb.AppendLine(StringLib.HtmlEncode2(ColumnValueWithCustom.GetIndexedValue(((int?)_value).Value)));
                }
                else
                    sb.AppendLine(StringLib.HtmlEncode2(ColumnValueWithCustom.GetStringValue((string)_value)));
            }
            // Unlike the plain-text writer, this writes no empty line when there is no value, only
            // the optional <br>.
            if(appendBr)
                sb.AppendLine("<br>");
        }
    }
}
