/*
 * Builds SQL WHERE fragments for grid filters from a tree of WhereExpression nodes. Each node's
 * Render adds its values to one shared Dapper DynamicParameters and returns SQL text. Parents join
 * the text of their children. StringStream is a cursor over raw filter text, and Token is a typed
 * piece of that text. DateTimeValueExpression turns date text into either an exact range, whose
 * bounds are converted to UTC through the current person, or a wildcard pattern. Constructors
 * check OutputType, so a badly typed tree fails when it is built rather than when it renders.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using System.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter
{
    /// <summary>
    /// A typed piece of filter text. Value stays null when the type alone carries the meaning, and
    /// Increment is the only member that can change after construction.
    /// </summary>
    public class Token
    {
        public TokenType Type { get; private set; }
        public string Value { get; private set; }
        public int Increment { get; set; }

        public Token(TokenType type, string value = null)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// Wraps a single character as a one-character string, so '&lt;' gives Value "&lt;".
        /// </summary>
        public Token(TokenType type, char current)
        {
            Type = type;
            Value = new string(current, 1);
        }
    }

    /// <summary>
    /// A forward cursor over a fixed string. Current and Peek return NotValid instead of throwing
    /// once they are past the end, so callers can test for '\0'; a NUL inside the text looks the
    /// same as the end.
    /// </summary>
    public class StringStream
    {
        public const char NotValid = '\0';
        string _value;

        public StringStream(string value)
        {
            _value = value;
            Index = 0;
        }

        /// <summary>
        /// The copy uses the same text but keeps its own Index, so advancing the copy leaves the
        /// original's position unchanged.
        /// </summary>
        public StringStream(StringStream orig)
        {
            _value = orig._value;
            Index = orig.Index;
        }

        public int Index { get; private set; }

        public char Current
        {
            get
            {
                if (Index < _value.Length)
                    return _value[Index];
                else
                    return NotValid;
            }
        }

        /// <summary>
        /// This is the character after Current. It is NotValid when Current is the last character
        /// or the cursor is already past the end.
        /// </summary>
        public char Peek
        {
            get
            {
                int i = Index + 1;
                if (i < _value.Length)
                    return _value[i];
                else
                    return NotValid;
            }
        }

        /// <summary>
        /// Returns an empty string once Index equals the length. Substring throws if Index is ever
        /// past the length.
        /// </summary>
        public string Rest
        {
            get
            {
                return _value.Substring(Index);
            }
        }

        public bool Move()
        {
            return Move(1);
        }

        /// <summary>
        /// Clamps the result to the text length and returns false when the cursor lands on the end,
        /// even though the move was made. For "ab" starting at 0: Move(1) gives Index 1 and true,
        /// another Move(1) gives 2 and false, and Move(5) from 0 also gives 2 and false.
        /// </summary>
        public bool Move(int number)
        {
            int i = Index + number;
            bool valid = true;

            if (i >= _value.Length)
            {
                i = _value.Length;
                valid = false;
            }

            Index = i;

            return valid;
        }

        /// <summary>
        /// True while Index points at a real character. It turns false at the same moment Move
        /// starts returning false.
        /// </summary>
        public bool Valid { get { return Index < _value.Length; } }

        /// <summary>
        /// Start is an absolute position in the whole text, not an offset from Index.
        /// </summary>
        public string Substring(int start, int length)
        {
            return _value.Substring(start, length);
        }

        /// <summary>
        /// Unlike Move, this does no clamping. Setting an index past the end makes Current return
        /// NotValid and makes Rest throw.
        /// </summary>
        public void SetIndex(int index)
        {
            Index = index;
        }
    }

    /// <summary>
    /// Base of the filter tree. Render returns an SQL fragment and adds any values it uses to the
    /// shared parameters. OutputType tells parent nodes what the fragment yields, and their
    /// constructors check it.
    /// </summary>
    public abstract class WhereExpression
    {
        public abstract string Render(DynamicParameters parameters);
        public DbType OutputType { get; protected set; }
        protected ColumnDefinition Column { get; private set; }

        public WhereExpression(ColumnDefinition column)
        {
            Column = column;
        }

    }


    /// <summary>
    /// Puts the inner fragment in parentheses, with a leading space. It copies the inner
    /// OutputType, so grouping never changes a parent's type checks.
    /// </summary>
    public class CompositeExpression : WhereExpression
    {
        private WhereExpression _innerExpr;

        public CompositeExpression(ColumnDefinition column, WhereExpression innerExpression)
            : base(column)
        {
            _innerExpr = innerExpression;
            OutputType = innerExpression.OutputType;
        }

        public override string Render(DynamicParameters parameters)
        {
            return " (" + _innerExpr.Render(parameters) + ")";
        }
    }

    /// <summary>
    /// Negates a boolean fragment. The constructor throws FilterFormatException unless the inner
    /// OutputType is Boolean, and the node itself always reports Boolean.
    /// </summary>
    public class NotExpression : WhereExpression
    {
        private WhereExpression _inner;

        public NotExpression(ColumnDefinition column, WhereExpression innerExpression)
            : base(column)
        {
            _inner = innerExpression;
            OutputType = DbType.Boolean;
            if (_inner.OutputType != DbType.Boolean)
            {
                throw new FilterFormatException();
            }
        }

        public override string Render(DynamicParameters parameters)
        {
            return " NOT " + _inner.Render(parameters);
        }
    }

    /// <summary>
    /// Compares the column with a literal using one of six comparison operators. A DateTime value
    /// is rejected in the constructor with InvalidOperationException; OperatorDateTimeExpression
    /// below compares against a DateTimeValueExpression instead.
    /// </summary>
    public class OperatorExpression : WhereExpression
    {
        private object _value;
        private Token _operator;
        private DbType _type;
        /// <summary>
        /// Becomes part of the parameter name. Two nodes on the same column with the same index
        /// would produce the same name.
        /// </summary>
        private int _index;

        public OperatorExpression(ColumnDefinition column, Token oper, object value, int index , DbType type)
            : base(column)
        {
            _operator = oper;
            _value = value;
            if (_value is DateTime)
            {
                throw new InvalidOperationException();
            }
            _type = type;
            OutputType = DbType.Boolean;
            _index = index;

        }

        public override string Render(DynamicParameters parameters)
        {
            // For Double columns, NULL is replaced with '' before the comparison.
            string colDbVal = "";
            if (_type == DbType.Double)
                colDbVal = "ISNULL(" + Column.EscapedDisplayDbColumn + ",'')";
            else
                colDbVal = Column.EscapedDisplayDbColumn;

            // For DateTime, the column here and the placeholder below are both passed through
            // dbo.[fDateHoursMinutes], so both sides compare whatever that function returns.
            if (_type == DbType.DateTime)
                colDbVal = "dbo.[fDateHoursMinutes](" + colDbVal + ")";

            // With ParamName "Prio" and _index 2, the parameter is "Prio_2" and the placeholder is
            // "@Prio_2".
            string paramName = Column.ParamName + "_" + _index;
            string paramHolderName = "@" + paramName;

            // For strings, the COLLATE Latin1_General_CI_AI clause makes the comparison case- and
            // accent-insensitive.
            if (_type == DbType.DateTime)
                paramHolderName = "dbo.[fDateHoursMinutes](" + paramHolderName + ")";
            else if (_type == DbType.String)
                paramHolderName += " COLLATE Latin1_General_CI_AI";

            // The ordering cases each add exactly one parameter and return "column op
            // placeholder". An operator type not handled here throws FilterFormatException and
            // adds nothing.
            switch (_operator.Type)
            {
                case TokenType.Less:
                    parameters.Add(paramName, _value, _type);
                    return colDbVal + " < " + paramHolderName;
                case TokenType.LessEqual:
                    parameters.Add(paramName, _value, _type);
                    return colDbVal + " <= " + paramHolderName;

                case TokenType.Greater:
                    parameters.Add(paramName, _value, _type);
                    return colDbVal + " > " + paramHolderName;
                case TokenType.GreaterEqual:
                    parameters.Add(paramName, _value, _type);
                    return colDbVal + " >= " + paramHolderName;
                case TokenType.Equal:
                    // A null value with Equal means "empty". For strings it matches NULL or '' and
                    // adds a "" parameter, giving "(col IS NULL OR col=@Prio_2)". Other types
                    // render plain IS NULL with no parameter.
                    if (_value == null)
                        if (_type == DbType.String)
                        {
                            string paramName2 = Column.ParamName + "_" + _index;
                            parameters.Add(paramName2, "", DbType.String);
                            return "(" + Column.EscapedDisplayDbColumn + " IS NULL OR " + Column.EscapedDisplayDbColumn + "=@" + paramName2 + ")";
                        }
                        else
                            return Column.EscapedDisplayDbColumn + " IS NULL";
                    else
                        if (_value is LogicalExpression)
                            return ((LogicalExpression)_value).Render(parameters);
                        else
                        {
                            // A LogicalExpression value was rendered on its own just above,
                            // dropping the column and operator. Any other non-null value becomes a
                            // typed parameter here.
                            parameters.Add(paramName, _value, _type);
                            return colDbVal + " = " + paramHolderName;
                        }
                case TokenType.NotEqual:
                    if (_value == null)
                        if (_type == DbType.String)
                        {
                            string paramName2 = Column.ParamName + "_" + _index;
                            // paramName and paramName2 are built from the same parts, so the ""
                            // value added here is the one that @paramName2 refers to.
                            parameters.Add(paramName, "", DbType.String);
                            return "NOT (" + Column.EscapedDisplayDbColumn + " IS NULL OR " + Column.EscapedDisplayDbColumn + "=@" + paramName2 + ")";
                        }
                        else
                            return "NOT " + Column.EscapedDisplayDbColumn + " IS NULL";
                    else
                        if (_value is LogicalExpression)
                            return "NOT(" + ((LogicalExpression)_value).Render(parameters) + ")";
                        else
                        {
                            parameters.Add(paramName, _value, _type);
                            // In SQL, NOT binds looser than =, so this reads as NOT (col = @p).
                            return "NOT " + colDbVal + " = " + paramHolderName;
                        }
                default:
                    throw new FilterFormatException();
            }
        }
    }

    /// <summary>
    /// Compares the raw column with the UTC range of a DateTimeValueExpression, with no function
    /// wrapping. The operator picks the bound: &gt; uses Upper, &gt;= uses Lower, &lt; uses Lower
    /// and &lt;= uses Upper, so a day-precision date counts as the whole day.
    /// </summary>
    public class OperatorDateTimeExpression : WhereExpression
    {
        DateTimeValueExpression _expr;
        Token _operator;
        int _index;

        public OperatorDateTimeExpression(ColumnDefinition column, Token oper, DateTimeValueExpression expr, int index)
            : base(column)
        {
            _expr = expr;
            OutputType = DbType.Boolean;
            _operator = oper;
            _index = index;
        }

        /// <summary>
        /// Every case reads LowerBound or UpperBound. That needs a current person, and a pattern
        /// value (String output) throws InvalidOperationException here.
        /// </summary>
        public override string Render(DynamicParameters parameters)
        {
            switch (_operator.Type)
            {
                case TokenType.Equal:
                    string paramName, paramHolderName, colDbVal;
                    // Equal bounds come from seconds precision, for example Now, and give a single
                    // =. Otherwise BETWEEN is used, which includes both ends. For "15.03.2024" the
                    // range runs from 00:00:00 to 23:59:59.099 local time, converted to UTC.
                    if (_expr.LowerBound == _expr.UpperBound)
                    {
                        paramName = Column.ParamName + "_" + _index;
                        parameters.Add(paramName, _expr.LowerBound, DbType.DateTime);
                        paramHolderName = "@" + paramName;
                        return Column.EscapedDisplayDbColumn + " =" + paramHolderName;
                    }
                    else
                    {
                        string paramNameLower = Column.ParamName + "_" + _index + "_Lower";
                        string paramNameUpper = Column.ParamName + "_" + _index + "_Upper";
                        colDbVal = Column.EscapedDisplayDbColumn;
                        parameters.Add(paramNameLower, _expr.LowerBound, DbType.DateTime);
                        parameters.Add(paramNameUpper, _expr.UpperBound, DbType.DateTime);
                        return colDbVal + " BETWEEN @" + paramNameLower + " AND @" + paramNameUpper;
                    }

                // Uses the upper bound, so "> 15.03.2024" excludes the whole of that day.
                case TokenType.Greater:
                    {
                        var utcCorrectionPN = Column.ParamName + "_" + _index;
                        parameters.Add(utcCorrectionPN, _expr.UpperBound, DbType.DateTime);
                        var correctionPH = "@" + utcCorrectionPN;
                        var colName = Column.EscapedDisplayDbColumn;
                        return colName + ">" + correctionPH;
                    }
                // Uses the lower bound, so the whole named day is included.
                case TokenType.GreaterEqual:
                    {
                        var utcCorrectionPN = Column.ParamName + "_" + _index;
                        parameters.Add(utcCorrectionPN, _expr.LowerBound, DbType.DateTime);
                        var correctionPH = "@" + utcCorrectionPN;
                        var colName = Column.EscapedDisplayDbColumn;
                        return colName + ">=" + correctionPH;
                    }
                // Uses the lower bound, so "< 15.03.2024" excludes the whole of that day.
                case TokenType.Less:
                    {
                        var utcCorrectionPN = Column.ParamName + "_" + _index;
                        parameters.Add(utcCorrectionPN, _expr.LowerBound, DbType.DateTime);
                        var correctionPH = "@" + utcCorrectionPN;
                        var colName = Column.EscapedDisplayDbColumn;
                        return colName + "<" + correctionPH;
                    }
                // Uses the upper bound, so the whole named day is included.
                case TokenType.LessEqual:
                    {
                        var utcCorrectionPN = Column.ParamName + "_" + _index;
                        parameters.Add(utcCorrectionPN, _expr.UpperBound, DbType.DateTime);
                        var correctionPH = "@" + utcCorrectionPN;
                        var colName = Column.EscapedDisplayDbColumn;
                        return colName + "<=" + correctionPH;
                    }
                // The same two forms as Equal, wrapped in NOT ( ), with the same parameter names.
                case TokenType.NotEqual:
                    {
                    string paramName1, paramHolderName1, colDbVal1, paramNameLower, paramNameUpper;
                    if (_expr.LowerBound == _expr.UpperBound)
                    {
                        paramName1 = Column.ParamName + "_" + _index;
                        parameters.Add(paramName1, _expr.LowerBound, DbType.DateTime);
                        paramHolderName1 = "@" + paramName1;
                        colDbVal1 = Column.EscapedDisplayDbColumn;
                        return "NOT (" + colDbVal1 + " =" + paramHolderName1 + ")";
                    }
                    else
                    {
                        paramNameLower = Column.ParamName + "_" + _index + "_Lower";
                        paramNameUpper = Column.ParamName + "_" + _index + "_Upper";
                        colDbVal1 = Column.EscapedDisplayDbColumn;
                        parameters.Add(paramNameLower, _expr.LowerBound, DbType.DateTime);
                        parameters.Add(paramNameUpper, _expr.UpperBound, DbType.DateTime);
                        return "NOT (" + colDbVal1 + " BETWEEN @" + paramNameLower + " AND @" + paramNameUpper + ")";
                    }
                    }
                default:
                    throw new FilterFormatException();
            }
        }
    }

    /// <summary>
    /// A literal operand. Value returns it boxed, and Exact is set once in the constructor.
    /// </summary>
    public abstract class ValueExpression : WhereExpression
    {
        public bool Exact { get; private set; }

        public abstract object Value { get; }

        public ValueExpression(ColumnDefinition column, bool exact = true)
            : base(column)
        {
            Exact = exact;
        }
    }

    /// <summary>
    /// Holds a date parsed to some precision. If every part is numeric, OutputType is DateTime and
    /// the value is read through the bound properties. If any part is a pattern, OutputType is
    /// String and the value is read through LikeExpression. Value and Render both throw
    /// NotSupportedException.
    /// </summary>
    public class DateTimeValueExpression : ValueExpression
    {
        enum DateType
        {
            Eu,
            Us,
            ISO
        }

        /// <summary>
        /// The numbers rise with finer precision. Parse uses Math.Max to keep the finest numeric
        /// part, and Like, the lowest, is set directly to override everything.
        /// </summary>
        enum Precision
        {
            Like = 1,
            Years = 2,
            Months = 3,
            Days = 4,
            Hours = 5,
            Minutes = 6,
            Seconds = 7
        }

        /// <summary>
        /// -1 marks a part that was not parsed as a number. The *Like strings hold the raw pattern
        /// text for that part.
        /// </summary>
        private int _year = -1;
        private int _month = -1;
        private int _day = -1;
        private int _hour = -1;
        private int _minute = -1;
        private int _second = -1;
        private Precision _precision = Precision.Seconds;
        private string _yearLike, _monthLike, _dayLike, _hourLike, _minuteLike, _secondLike;


        /// <summary>
        /// Midnight of today shifted by whole days, at Days precision, so it spans the full day.
        /// With -1 the range is yesterday 00:00:00 to 23:59:59.099.
        /// </summary>
        public static DateTimeValueExpression Today(ColumnDefinition column, int incrementDays)
        {
            return new DateTimeValueExpression(column, DateTime.Now.Date.AddDays(incrementDays), Precision.Days);
        }

        /// <summary>
        /// The current time shifted by hours, kept to the second. Seconds precision makes both
        /// bounds equal, so Equal renders a single =.
        /// </summary>
        public static DateTimeValueExpression Now(ColumnDefinition column, int incrementHours)
        {
            return new DateTimeValueExpression(column, DateTime.Now.AddHours(incrementHours), Precision.Seconds);
        }

        /// <summary>
        /// Parses with no column. Any exception from parsing yields false and a null output.
        /// </summary>
        public static bool TryParse(string value, out DateTimeValueExpression outValue)
        {
            try
            {
                outValue = new DateTimeValueExpression(null, value);
                return true;
            }
            catch (Exception)
            {
                outValue = null;
                return false;
            }
        }

        /// <summary>
        /// Cuts the value down to the given precision and zeroes the finer parts; Months also sets
        /// the day to 1. Years and Like are not handled and throw ArgumentException.
        /// </summary>
        private DateTimeValueExpression(ColumnDefinition column, DateTime value, Precision precision)
            : base(column)
        {
            switch (precision)
            {
                case Precision.Days:
                    _year = value.Year;
                    _month = value.Month;
                    _day = value.Day;
                    _hour = 0;
                    _minute = 0;
                    _second = 0;
                    _precision = Precision.Days;
                    break;
                case Precision.Hours:
                    _year = value.Year;
                    _month = value.Month;
                    _day = value.Day;
                    _hour = value.Hour;
                    _minute = 0;
                    _second = 0;
                    _precision = Precision.Hours;
                    break;
                case Precision.Minutes:
                    _year = value.Year;
                    _month = value.Month;
                    _day = value.Day;
                    _hour = value.Hour;
                    _minute = value.Minute;
                    _second = 0;
                    _precision = Precision.Minutes;
                    break;
                case Precision.Seconds:
                    _year = value.Year;
                    _month = value.Month;
                    _day = value.Day;
                    _hour = value.Hour;
                    _minute = value.Minute;
                    _second = value.Second;
                    _precision = Precision.Seconds;
                    break;
                case Precision.Months:
                    _year = value.Year;
                    _month = value.Month;
                    _day = 1;
                    _hour = 0;
                    _minute = 0;
                    _second = 0;
                    _precision = Precision.Months;
                    break;
                default:
                    throw new ArgumentException("precision");
            }
            OutputType = DbType.DateTime;

        }

        /// <summary>
        /// Throws FormatException on unusable text. Parse decides whether the value is exact or a
        /// pattern.
        /// </summary>
        public DateTimeValueExpression(ColumnDefinition column, string value)
            : base(column)
        {
            Parse(value);
        }


        /// <summary>
        /// Matches day.month.year, with spaces allowed after each dot, plus an optional time
        /// "H[:M[:S]]" after at least one space. Each part is either a number (one or two digits,
        /// or two to four for the year) or a run of digits and '*'. A number that is too long, such
        /// as a day of "123", falls through to the pattern group.
        /// </summary>
        static Regex rxEuDate = new Regex(@"^(?:(?<dayNumber>[0-9]{1,2})|(?<dayLike>[0-9\*]+))\.(?: )*(?:(?<monthNumber>[0-9]{1,2})|(?<monthLike>[0-9\*]+))\.(?: )*(?:(?<yearNumber>[0-9]{2,4})|(?<yearLike>[0-9\*]+))(?<timePart>(?: )+(?:(?<hourNumber>[0-9]{1,2})|(?<hourLike>[0-9\*]+))(?::(?:(?<minNumber>[0-9]{1,2})|(?<minLike>[0-9\*]+))(?::(?:(?<secNumber>[0-9]{1,2})|(?<secLike>[0-9\*]+)))?)?)?$");
        /// <summary>
        /// Month comes first, then day, with '/' as the separator. The pattern is anchored at both
        /// ends, so any trailing text makes the match fail.
        /// </summary>
        static Regex rxUsDate = new Regex(@"^(?:(?<monthNumber>[0-9]{1,2})|(?<monthLike>[0-9\*]+))/(?: )*(?:(?<dayNumber>[0-9]{1,2})|(?<dayLike>[0-9\*]+))/(?: )*(?:(?<yearNumber>[0-9]{2,4})|(?<yearLike>[0-9\*]+))(?<timePart>(?: )+(?:(?<hourNumber>[0-9]{1,2})|(?<hourLike>[0-9\*]+))(?::(?:(?<minNumber>[0-9]{1,2})|(?<minLike>[0-9\*]+))(?::(?:(?<secNumber>[0-9]{1,2})|(?<secLike>[0-9\*]+)))?)?)?$");
        /// <summary>
        /// Matches year-month-day, with the same optional time suffix as the other two patterns.
        /// </summary>
        static Regex rxIsoDate = new Regex(@"^(?:(?<yearNumber>[0-9]{2,4})|(?<yearLike>[0-9\*]+))-(?: )*(?:(?<monthNumber>[0-9]{1,2})|(?<monthLike>[0-9\*]+))-(?: )*(?:(?<dayNumber>[0-9]{1,2})|(?<dayLike>[0-9\*]+))(?<timePart>(?: )+(?:(?<hourNumber>[0-9]{1,2})|(?<hourLike>[0-9\*]+))(?::(?:(?<minNumber>[0-9]{1,2})|(?<minLike>[0-9\*]+))(?::(?:(?<secNumber>[0-9]{1,2})|(?<secLike>[0-9\*]+)))?)?)?$");

        private void Parse(string value)
        {
            // Only surrounding whitespace is removed before matching.
            if (String.IsNullOrEmpty(value))
            {
                throw new FormatException("value");
            }
            string trimmed = value.Trim();
            Match match;
            // A string such as "1.2.2020" can only match the EU pattern because of its separators,
            // so the order of tries does not change the result.
            match = rxEuDate.Match(trimmed);
            if (!match.Success)
            {
                match = rxUsDate.Match(trimmed);
            }
            if (!match.Success)
            {
                match = rxIsoDate.Match(trimmed);
            }
            if (!match.Success)
            {
                throw new FormatException("value");
            }

            OutputType = DbType.DateTime;

            // Parsing starts at Like. Each numeric part raises the precision, and any pattern part
            // drops it back to Like.
            _precision = Precision.Like;

            if (match.Groups["yearNumber"].Success)
            {
                //  rok
                _year = Int32.Parse(match.Groups["yearNumber"].Value);
                // A two-digit year is kept as it is, so "24" gives year 24.
                _precision = (Precision)Math.Max((int)Precision.Years, (int)_precision);
            }
            else
            {
                _yearLike = match.Groups["yearLike"].Value;
                _precision = Precision.Like;
            }

            if (match.Groups["monthNumber"].Success)
            {
                _month = Int32.Parse(match.Groups["monthNumber"].Value);
                _precision = (Precision)Math.Max((int)Precision.Months, (int)_precision);
            }
            else if (_precision != Precision.Like && match.Groups["monthLike"].Value == "*" && !match.Groups["dayNumber"].Success)
            {
                // "*" as the month with a numeric year and no numeric day becomes month 1, and
                // precision stays at Years. So "*.*.2024" ends up covering the whole of 2024.
                _month = 1;
            }
            else
            {
                // Here "15.*.2024" keeps its month as a pattern, because its day is numeric.
                _monthLike = match.Groups["monthLike"].Value;
                _precision = Precision.Like;
            }

            if (match.Groups["dayNumber"].Success)
            {
                _day = Int32.Parse(match.Groups["dayNumber"].Value);
                // A numeric day after a month pattern still leaves the value as a pattern.
                // Otherwise precision rises to Days.
                _precision = _monthLike != null ? Precision.Like : (Precision)Math.Max((int)Precision.Days, (int)_precision);
            }
            else if (_precision != Precision.Like && match.Groups["dayLike"].Value == "*")
            {
                // A "*" day after an exact year and month becomes day 1, and precision stays at
                // Months. So "*.03.2024" covers March 2024.
                _day = 1;
            }
            else
            {
                _dayLike = match.Groups["dayLike"].Value;
                _precision = Precision.Like;
            }

            // A time is accepted only after a fully numeric date. "*.03.2024 10:00" and
            // "1*.03.2024 10" both throw.
            if (_precision != Precision.Days)
            {
                if (match.Groups["timePart"].Success)
                {
                    throw new FormatException("value");
                }
            }


            // "15.03.2024 10" ends at Hours precision, and "15.03.2024 10:30" ends at Minutes.
            if (match.Groups["hourNumber"].Success)
            {
                _hour = Int32.Parse(match.Groups["hourNumber"].Value);
                _precision = (Precision)Math.Max((int)Precision.Hours, (int)_precision);
            }
            else if (match.Groups["hourLike"].Success)
            {
                _hourLike = match.Groups["hourLike"].Value;
                _precision = Precision.Like;
            }

            if (match.Groups["minNumber"].Success)
            {
                _minute = Int32.Parse(match.Groups["minNumber"].Value);
                _precision = (Precision)Math.Max((int)Precision.Minutes, (int)_precision);
            }
            else if (match.Groups["minLike"].Success)
            {
                _minuteLike = match.Groups["minLike"].Value;
                _precision = Precision.Like;
            }

            if (match.Groups["secNumber"].Success)
            {
                _second = Int32.Parse(match.Groups["secNumber"].Value);
                _precision = (Precision)Math.Max((int)Precision.Seconds, (int)_precision);
            }
            else if (match.Groups["secLike"].Success)
            {
                _secondLike = match.Groups["secLike"].Value;
                _precision = Precision.Like;
            }

            // Pattern values stop here with String output. They skip the range checks and keep -1
            // in their unparsed fields.
            if (_precision == Precision.Like)
            {
                OutputType = DbType.String;
                return;
            }

            // Only exact values get zeroes for time parts that were not given.
            if (_hour == -1)
            {
                _hour = 0;
            }
            if (_minute == -1)
            {
                _minute = 0;
            }
            if (_second == -1)
            {
                _second = 0;
            }

            // Allows months 1 to 12, days 1 to 31, hours up to 23, and minutes and seconds up to
            // 59.
            if (_month <= 0 || _month >= 13 || _day <= 0 || _day >= 32 || _hour >= 24 || _minute >= 60 || _second >= 60)
            {
                throw new FormatException("value");
            }
            // A Months or Years value must have day 1, which only "*" or a literal 1 gives. A
            // Years value must also have month 1.
            if ((int)_precision <= (int)Precision.Months && (int)_day != 1)
            {
                throw new FormatException("value");
            }
            if ((int)_precision <= (int)Precision.Years && (int)_month != 1)
            {
                throw new FormatException("value");
            }

        }

        /// <summary>
        /// Counts the occurrences of c in value; "1.2.2020" with '.' gives 2.
        /// </summary>
        private int CharCount(string value, char c)
        {
            int i = 0;
            int index = value.IndexOf(c, 0);
            while (index != -1)
            {
                i++;
                index = value.IndexOf(c, index + 1);
            }
            return i;
        }

        /// <summary>
        /// The first instant of the value, treated as the current person's local time and converted
        /// to UTC. It throws unless OutputType is DateTime.
        /// </summary>
        public DateTime LowerBound
        {
            get
            {
                if (OutputType != DbType.DateTime)
                {
                    throw new InvalidOperationException();
                }
                return (PersonPrincipal.CurrentPerson.ConvertLocalDateToUtc(new DateTime(_year, _month, _day, _hour, _minute, _second, 0)));
            }
        }

        /// <summary>
        /// The last instant at the parsed precision, with 99 ms. For Months, the first of the month
        /// plus one month minus one day gives the last day, so Feb 2024 ends at 29.02.2024
        /// 23:59:59.099. Seconds falls through to LowerBound.
        /// </summary>
        public DateTime UpperBound
        {
            get
            {
                if (OutputType != DbType.DateTime)
                {
                    throw new InvalidOperationException();
                }
                int lastDay = _day;
                switch (_precision)
                {
                    case Precision.Years:
                        return PersonPrincipal.CurrentPerson.ConvertLocalDateToUtc(new DateTime(_year, 12, 31, 23, 59, 59, 99, System.DateTimeKind.Unspecified));
                    case Precision.Months:
                        return PersonPrincipal.CurrentPerson.ConvertLocalDateToUtc(new DateTime(_year, _month, 1, 23, 59, 59, 99, System.DateTimeKind.Unspecified).AddMonths(1).AddDays(-1));
                    case Precision.Days:
                        return PersonPrincipal.CurrentPerson.ConvertLocalDateToUtc(new DateTime(_year, _month, lastDay, 23, 59, 59, 99, System.DateTimeKind.Unspecified));
                    case Precision.Hours:
                        return PersonPrincipal.CurrentPerson.ConvertLocalDateToUtc(new DateTime(_year, _month, lastDay, _hour, 59, 59, 99, System.DateTimeKind.Unspecified));
                    case Precision.Minutes:
                        return PersonPrincipal.CurrentPerson.ConvertLocalDateToUtc(new DateTime(_year, _month, lastDay, _hour, _minute, 59, 99, System.DateTimeKind.Unspecified));
                    default:
                        return LowerBound;
                }
            }
        }

        /// <summary>
        /// The time of day as a fraction of one day, so 06:30:00 gives 6.5 / 24 ≈ 0.2708.
        /// </summary>
        public double LowerTimeBound
        {
            get
            {
                if (OutputType != DbType.DateTime)
                {
                    throw new InvalidOperationException();
                }
                return (_hour + (_minute / 60d) + (_second / 3600d)) / 24d;
            }
        }

        /// <summary>
        /// The end of the time span as a fraction of a day. Months and Days return one fixed
        /// fraction, and Hours at 10 gives (10 + 59/60 + 59/3600) / 24 ≈ 0.45832. Years and Seconds
        /// fall back to LowerTimeBound.
        /// </summary>
        public double UpperTimeBound
        {
            get
            {

                if (OutputType != DbType.DateTime)
                {
                    throw new InvalidOperationException();
                }
                switch (_precision)
                {
                    case Precision.Months:
                    case Precision.Days:
                        return 0.9999884259259261;
                    case Precision.Hours:
                        return (_hour + 59d / 60d + 59d / 3600d) / 24d;
                    case Precision.Minutes:
                        return (_hour + _minute / 60d + 59d / 3600d) / 24d;
                    default:
                        return LowerTimeBound;
                }
            }
        }

        /// <summary>
        /// Always throws; read this type through the bound properties or LikeExpression.
        /// </summary>
        public override object Value
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override string Render(DynamicParameters parameters)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Rebuilds the pattern in day.month.year order whatever format was typed, with two-digit
        /// day and month. ISO "2024-*-15" gives "15.*.2024". It throws unless OutputType is String.
        /// </summary>
        public string LikeExpression
        {
            get
            {
                if (OutputType != DbType.String)
                {
                    throw new InvalidOperationException();
                }

                string expression = "";
                if (_day > 0)
                {
                    expression = String.Format("{0:D2}", _day);
                }
                else
                {
                    expression = _dayLike;
                }
                expression += ".";
                if (_month > 0)
                {
                    expression += String.Format("{0:D2}", _month);
                }
                else
                {
                    expression += _monthLike;
                }
                expression += ".";
                if (_year > 0)
                {
                    expression += $"{_year}";
                }
                else
                {
                    expression += _yearLike;
                }

                // The hour is joined with a space, and the minute and second with ':'. A part is
                // written only if its number is above 0 or its pattern text is not empty.
                if (_hour > 0)
                {
                    expression += " " + String.Format("{0:D2}", _hour);
                }
                else if (!String.IsNullOrEmpty(_hourLike))
                {
                    expression += " " + $"{_hourLike}";
                }

                if (_minute > 0)
                {
                    expression += ":" + String.Format("{0:D2}", _minute);
                }
                else if (!String.IsNullOrEmpty(_minuteLike))
                {
                    expression += ":" + $"{_minuteLike}";
                }

                if (_second > 0)
                {
                    expression += ":" + String.Format("{0:D2}", _second);
                }
                else if (!String.IsNullOrEmpty(_secondLike))
                {
                    expression += ":" + $"{_secondLike}";
                }
                return expression;
            }
        }
    }

    /// <summary>
    /// Maps T to a DbType: string, int, double, DateTime and bool. Any other T leaves OutputType at
    /// the enum's default value. Render throws.
    /// </summary>
    public class ValueExpression<T> : ValueExpression
    {
        public T TokenValue { get; private set; }

        public ValueExpression(ColumnDefinition column, T value, bool exact = true)
            : base(column, exact)
        {
            TokenValue = value;
            if (typeof(T) == typeof(string))
            {
                OutputType = DbType.String;
            }
            else if (typeof(T) == typeof(int))
            {
                OutputType = DbType.Int32;
            }
            else if (typeof(T) == typeof(double))
            {
                OutputType = DbType.Double;
            }
            else if (typeof(T) == typeof(DateTime))
            {
                OutputType = DbType.DateTime;
            }
            else if (typeof(T) == typeof(bool))
            {
                OutputType = DbType.Boolean;
            }
        }

        public override string Render(DynamicParameters parameters)
        {
            throw new NotSupportedException();
        }

        public override object Value
        {
            get
            {
                return TokenValue;
            }
        }
    }

    /// <summary>
    /// Joins two fragments with AND or OR. The constructor throws FilterFormatException if either
    /// side is null, if neither side is Boolean, or if the operator is not Or or And.
    /// </summary>
    public class LogicalExpression : WhereExpression
    {
        WhereExpression _side1;
        WhereExpression _side2;

        Token _operator;

        public LogicalExpression(ColumnDefinition column, WhereExpression side1, WhereExpression side2, Token oper)
            : base(column)
        {
            _side1 = side1;
            _side2 = side2;
            _operator = oper;

            if (side1 == null || side2 == null)
            {
                throw new FilterFormatException();
            }

            if (_side1.OutputType != DbType.Boolean && _side2.OutputType != DbType.Boolean)
            {
                throw new FilterFormatException();
            }

            if (_operator.Type != TokenType.Or && _operator.Type != TokenType.And)
            {
                throw new FilterFormatException();
            }

            OutputType = DbType.Boolean;
        }

        /// <summary>
        /// Adds no parentheses. With side1 rendering "x OR y", side2 "z" and And, the result is "x
        /// OR y AND z", which SQL reads as x OR (y AND z); a CompositeExpression around side1 keeps
        /// the intended grouping.
        /// </summary>
        public override string Render(DynamicParameters parameters)
        {
            return _side1.Render(parameters) + " " + (_operator.Type == TokenType.Or ? "OR" : "AND") + " " + _side2.Render(parameters);

        }
    }

    /// <summary>
    /// Builds a LikeExpression from the same arguments and renders it negated inside parentheses,
    /// always as a Boolean.
    /// </summary>
    public class NotLikeExpression : WhereExpression
    {
        string _value;

        LikeExpression _likeExpression;

        public NotLikeExpression(ColumnDefinition column, string value, bool appendPercent, int index, DbType? realType = null)
            : base(column)
        {
            _value = value;
            _likeExpression = new LikeExpression(column, value, appendPercent, index, realType);
            OutputType = DbType.Boolean;
        }

        public override string Render(DynamicParameters parameters)
        {
            return " ( NOT " + _likeExpression.Render(parameters) + ")";
        }

    }
}
