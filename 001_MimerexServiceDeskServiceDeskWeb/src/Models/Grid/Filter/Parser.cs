/*
 * Turns the filter a user types for one grid column into a parenthesised SQL WHERE fragment, with
 * values supplied through a Dapper DynamicParameters object. The constructor may substitute @me.
 * Parse then builds a Tokenizer hinted with the column's DbType and drives a recursive descent.
 * ParseFilter reads one operand and chains and/or to the right, handing off to ParseParanthesis,
 * ParseNot and ParseUnaryOperator; the last of these uses ParseValue for the compared value. All
 * of them share _current, the token not yet consumed, and _index, a counter of ParseFilter calls.
 * If the filter cannot be parsed or is only partly consumed, Parse matches the whole filter as
 * text, or uses a condition that matches no rows for date columns.
 */
using Dapper;
using NPOI.SS.Formula.Functions;
using System;
using System.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter
{
    public class Parser
    {
        private const int nowFilterHoursTolerance = 1;

        private string _filter;

        private string _whereCondition;

        /// <summary>
        /// Lookahead token that every parse method inspects. A method that consumes it must call
        /// GetNext to load the next one before returning. Null means the tokenizer has run out of
        /// input.
        /// </summary>
        private Token _current;

        /// <summary>
        /// Running counter raised on each ParseFilter call and passed to every expression built, so
        /// expressions built later get larger values. Nothing resets it between Parse calls on the
        /// same instance.
        /// </summary>
        private int _index;

        public ColumnDefinition Column { get; private set; }

        /// <summary>
        /// Stores the column and the filter. The column's DbType later picks the tokenizer mode and
        /// decides which values are accepted.
        /// </summary>
        public Parser(ColumnDefinition column, string filter)
        {
            Column = column;
            _filter = filter;

            // @me is replaced only when the column's flags include gccfAllowFilterVariables. Every
            // occurrence becomes the current person's sPerson wrapped in double quotes, so the
            // tokenizer reads it as a quoted value and ParseFilter handles it as an ExactValue
            // token.
            if ((column.Flags & ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables) == ColumnDefinition.EGridListHeaderDataFlag.gccfAllowFilterVariables && _filter.Contains("@me"))
            {
                _filter = _filter.Replace("@me", "\"" + Infrastructure.PersonPrincipal.CurrentPerson.sPerson + "\"");
            }
        } // Parser

        /// <summary>
        /// Parses the filter and returns the WHERE fragment. The Render calls add any values it
        /// needs to parameters.
        /// </summary>
        public string Parse(DynamicParameters parameters)
        {
            WhereExpression expression;

            // Reset must run before the first GetNext, because Reset creates the StringStream that
            // the tokenizer reads from.
            Tokenizer tokens = new Tokenizer(_filter, Column.DbType);
            tokens.Reset();
            try
            {
                // Primes the lookahead with the first token. If no token comes back, ParseFilter
                // throws and the catch below applies.
                _current = tokens.GetNext();
                expression = ParseFilter(tokens);
                // A parse is accepted only when all input was consumed: the stream is at its end
                // and no unconsumed token is left in _current.
                if (expression != null && tokens.EOF && _current == null)
                {
                    // A LikeExpression on a DateTime column means the text did not parse as a
                    // date, so the condition (0=1) is used, which matches no row.
                    if (expression is LikeExpression && Column.DbType == DbType.DateTime)
                    {
                        _whereCondition = "(0=1)";
                    }
                    else
                    {
                        // The outer parentheses keep the fragment's own and/or grouping intact
                        // when it is joined to other SQL.
                        _whereCondition = "(" + expression.Render(parameters) + ")";
                    }
                }
                else if (!tokens.EOF || _current != null)
                {
                    // Leftover input ends up here. For example, "foo )" on a String column yields
                    // a text match for foo with ')' still unconsumed, so the whole raw filter is
                    // matched as text instead.
                    if (Column.DbType == DbType.DateTime)
                    {
                        _whereCondition = "(0=1)";
                    }
                    else
                    {
                        _whereCondition = "(" + new LikeExpression(Column, _filter, true, _index, Column.DbType).Render(parameters) + ")";
                    }
                }
            }
            catch (Exception)
            {
                // Any exception raised while parsing gets the same fallback as leftover input.
                // This includes FilterFormatException and format errors from int.Parse or
                // double.Parse.
                if (Column.DbType == DbType.DateTime)
                {
                    _whereCondition = "(0=1)";
                }
                else
                {
                    _whereCondition = "(" + new LikeExpression(Column, _filter, true, _index, Column.DbType).Render(parameters) + ")";
                }
            }

            return _whereCondition;
        } // Parse

        /// <summary>
        /// Parses one operand starting at _current. If an and/or token follows, it recurses for the
        /// right-hand side, so chains nest to the right with no precedence between and/or: "a or b
        /// and c" becomes LogicalExpression(a, LogicalExpression(b, c, and), or). Bare values
        /// become equality or text-match tests chosen by the column's DbType. A value token whose
        /// type does not fit the column throws.
        /// </summary>
        private WhereExpression ParseFilter(Tokenizer t)
        {
            if (t == null)
            {
                throw new FilterFormatException();
            }

            if (_current == null)
            {
                throw new FilterFormatException();
            }

            // Raised before any expression is created, so each operand parsed here gets a new
            // value.
            _index += 1;

            WhereExpression result = null;
            switch (_current.Type)
            {
                case TokenType.IntValue:
                    if (Column.DbType == DbType.Int32)
                    {
                        result = new OperatorExpression(Column, new Token(TokenType.Equal), int.Parse(_current.Value.Trim()), _index, DbType.Int32);

                        _current = t.GetNext();
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.FloatValue:
                    if (Column.DbType == DbType.Double)
                    {
                        result = new OperatorExpression(Column, new Token(TokenType.Equal), double.Parse(_current.Value.Trim()), _index, DbType.Double);

                        _current = t.GetNext();
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.DateTime:
                    if (Column.DbType == DbType.DateTime)
                    {
                        result = new OperatorDateTimeExpression(Column, new Token(TokenType.Equal), new DateTimeValueExpression(Column, _current.Value), _index);

                        _current = t.GetNext();
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                // Bare text on a String column becomes a LikeExpression. Other column types get
                // the same expression carrying the column's DbType. This is how unparsed text on a
                // DateTime column reaches Parse as a LikeExpression and is replaced there by
                // (0=1).
                case TokenType.StringValue:
                    if (Column.DbType == DbType.String)
                    {
                        result = new LikeExpression(Column, _current.Value, true, _index);

                        _current = t.GetNext();
                    }
                    else
                    {
                        result = new LikeExpression(Column, _current.Value, true, _index, Column.DbType);

                        _current = t.GetNext();
                    }

                    break;

                case TokenType.Now:
                    if (Column.DbType == DbType.DateTime)
                    {
                        // A bare @now matches a two-hour window around the current time shifted by
                        // the token's Increment in hours. "@now+2" gives Increment 2, so the range
                        // runs from now+1h to now+3h. The lower bound takes _index++ so that the
                        // two bounds receive different index values.
                        result = new LogicalExpression(Column,
                            new OperatorDateTimeExpression(Column, new Token(TokenType.GreaterEqual), new DateTimeValueExpression(Column, DateTime.Now.AddHours(-nowFilterHoursTolerance + _current.Increment).ToString()), _index++),
                            new OperatorDateTimeExpression(Column, new Token(TokenType.LessEqual), new DateTimeValueExpression(Column, DateTime.Now.AddHours(nowFilterHoursTolerance + _current.Increment).ToString()), _index),
                            new Token(TokenType.And));

                        _current = t.GetNext();
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.Today:
                    if (Column.DbType == DbType.DateTime)
                    {
                        // @today, shifted by its Increment, is compared for equality through
                        // DateTimeValueExpression.Today.
                        result = new OperatorDateTimeExpression(Column, new Token(TokenType.Equal), DateTimeValueExpression.Today(Column, _current.Increment), _index);

                        _current = t.GetNext();
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                // Quoted values have their quotes stripped by InnerValue, and the column type
                // decides the test. Int32, Boolean ("0" or "1"), DateTime and Double get an
                // equality when the text converts. String always gets a LikeExpression with the
                // flag false, unlike the true used for bare text. Anything that does not convert
                // falls back to a LikeExpression as well. A quoted 42 on an Int32 column becomes
                // an equality with 42.
                case TokenType.ExactValue:
                    int number;
                    if (Column.DbType == DbType.Int32 && int.TryParse(InnerValue(_current.Value), out number))
                    {
                        result = new OperatorExpression(Column, new Token(TokenType.Equal), int.Parse(InnerValue(_current.Value)), _index, DbType.Int32);

                        _current = t.GetNext();
                    }
                    else if (Column.DbType == DbType.String)
                    {
                        result = new LikeExpression(Column, InnerValue(_current.Value), false, _index, DbType.String);

                        _current = t.GetNext();
                    }
                    else if (Column.DbType == DbType.Boolean && (InnerValue(_current.Value) == "1" || InnerValue(_current.Value) == "0"))
                    {
                        result = new OperatorExpression(Column, new Token(TokenType.Equal), InnerValue(_current.Value) != "0", _index, DbType.Boolean);

                        _current = t.GetNext();
                    }
                    else if (Column.DbType == DbType.DateTime && DateTimeValueExpression.TryParse(InnerValue(_current.Value), out DateTimeValueExpression dateTimeValue) && dateTimeValue.OutputType == DbType.DateTime)
                    {
                        result = new OperatorDateTimeExpression(Column, new Token(TokenType.Equal), dateTimeValue, _index);

                        _current = t.GetNext();
                    }
                    else if (Column.DbType == DbType.Double && double.TryParse(InnerValue(_current.Value), out double floatValue))
                    {
                        result = new OperatorExpression(Column, new Token(TokenType.Equal), floatValue, _index, DbType.Double);

                        _current = t.GetNext();
                    }
                    else
                    {
                        result = new LikeExpression(Column, InnerValue(_current.Value), false, _index, Column.DbType);

                        _current = t.GetNext();
                    }

                    break;

                case TokenType.Yes:
                    if (Column.DbType == DbType.Boolean)
                    {
                        result = new OperatorExpression(Column, new Token(TokenType.Equal), true, _index, DbType.Boolean);

                        _current = t.GetNext();
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.No:
                    if (Column.DbType == DbType.Boolean)
                    {
                        result = new OperatorExpression(Column, new Token(TokenType.Equal), false, _index, DbType.Boolean);

                        _current = t.GetNext();
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.NullValue:
                    // An empty pair of quotes arrives as NullValue and becomes an equality against
                    // null, whatever the column type.
                    result = new OperatorExpression(Column, new Token(TokenType.Equal), null, _index, Column.DbType);

                    _current = t.GetNext();
                    break;

                case TokenType.LParenthesis:
                    // Parentheses, negation and comparison operators read their own tokens and
                    // leave _current at the token after them.
                    result = ParseParanthesis(t);
                    break;

                case TokenType.Not:
                    result = ParseNot(t);
                    break;

                case TokenType.Less:
                case TokenType.Greater:
                case TokenType.LessEqual:
                case TokenType.GreaterEqual:
                case TokenType.Equal:
                case TokenType.NotEqual:
                    result = ParseUnaryOperator(t);
                    break;
            }

            // A token type with no case above leaves result null and counts as a format error.
            // Examples are a stray ')' or a leading and/or.
            if (result == null)
            {
                throw new FilterFormatException();
            }

            // A null lookahead means the input is used up, so there is nothing to chain.
            if (_current == null)
            {
                return result;
            }

            if (_current.Type == TokenType.Or || _current.Type == TokenType.And)
            {
                // The operator token is saved before advancing, because the recursive call
                // overwrites _current.
                Token opToken = _current;
                _current = t.GetNext();
                return new LogicalExpression(Column, result, ParseFilter(t), opToken);
            }

            return result;
        } // Parse Filter

        private WhereExpression ParseFilterNext(Tokenizer t)
        {
            if (_current == null)
            {
                throw new FilterFormatException();
            }

            if (_current.Type != TokenType.Or && _current.Type != TokenType.And)
            {
                throw new FilterFormatException();
            }

            _current = t.GetNext();

            var operand2 = ParseFilter(t);

            _current = t.GetNext();

            if (_current != null)
            {
                if (_current.Type == TokenType.Or || _current.Type == TokenType.And)
                {
                    Token opToken = _current;
                    return new LogicalExpression(Column, operand2, ParseFilterNext(t), opToken);
                }
            }

            return operand2;
        } // ParseFilterNext

        /// <summary>
        /// Handles a leading not or '!'. It consumes that token and parses the rest with
        /// ParseFilter, which also swallows any and/or chain that follows, so "not a and b" negates
        /// the whole chain. The operand must report OutputType Boolean, otherwise it is a format
        /// error.
        /// </summary>
        private WhereExpression ParseNot(Tokenizer t)
        {
            if (_current == null)
            {
                throw new FilterFormatException();
            }

            if (_current.Type != TokenType.Not)
            {
                throw new FilterFormatException();
            }

            _current = t.GetNext();
            var operand = ParseFilter(t);

            if (operand == null)
            {
                throw new FilterFormatException();
            }

            if (operand.OutputType != DbType.Boolean)
            {
                throw new FilterFormatException();
            }

            return new NotExpression(Column, operand);
        } // ParseNot

        /// <summary>
        /// Parses '(' filter ')' and wraps the inner expression in a CompositeExpression. After the
        /// closing parenthesis the next token is read ahead; an and/or that follows is left for
        /// ParseFilter.
        /// </summary>
        private WhereExpression ParseParanthesis(Tokenizer t)
        {
            if (_current == null)
            {
                throw new FilterFormatException();
            }

            if (_current.Type != TokenType.LParenthesis)
            {
                throw new FilterFormatException();
            }

            _current = t.GetNext();

            WhereExpression result = ParseFilter(t);

            if (_current == null)
            {
                throw new FilterFormatException();
            }

            if (_current.Type != TokenType.PParenthesis)
            {
                throw new FilterFormatException();
            }

            // The ')' token and the stream position are both saved so that the read-ahead below
            // can be undone.
            Token prevCur = _current;
            //hack to handle operator after parenthesis
            int prevIndex = t.ss.Index;

            _current = t.GetNext();
            if (_current != null)
            {
                // Text directly after ')' is not accepted as a continuation. The stream is rewound
                // and _current is set back to the ')' token, so ParseFilter stops there. At top
                // level, Parse then sees an unconsumed token and falls back to matching the whole
                // filter as text.
                if (_current.Type == TokenType.StringValue)
                {
                    t.ss.SetIndex(prevIndex);
                    _current = prevCur;
                }
            }
            return new CompositeExpression(Column, result);
        } // ParseParanthesis

        /// <summary>
        /// Parses a comparison operator followed by one value, such as "&lt;=5" or "&gt;=((5))".
        /// The value may sit inside any number of parentheses. The operand's type then decides
        /// which expression is built.
        /// </summary>
        private WhereExpression ParseUnaryOperator(Tokenizer t)
        {
            if (_current == null)
            {
                throw new FilterFormatException();
            }

            Token operatorToken = _current;
            _current = t.GetNext();
            int openingBracketsCount = 0;
            // Each '(' after the operator is counted so that the same number of ')' can be
            // required after the value. If the filter ends right after the operator, _current is
            // null here, and the exception raised is handled by Parse's catch.
            while (_current.Type == TokenType.LParenthesis)
            {
                _current = t.GetNext();
                openingBracketsCount++;
            }


            WhereExpression operand;


            //daca coloana e data calendaristica si nu avem constanta
            //se incearca sa fie reprezentat filtrul NOW
            if (Column.DbType == DbType.DateTime && _current.Type != TokenType.Now)
                operand = ParseValue(t);
            else if (Column.DbType == DbType.DateTime) // daca estem in now
            {
                // Handles @now after the operator. = and != go through ParseFilter, which builds
                // the two-hour @now window as a LogicalExpression. <, >, <= and >= go through
                // ParseValue and compare against the single shifted instant from
                // DateTimeValueExpression.Now.
                switch (operatorToken.Type)
                {
                    case TokenType.Equal:
                    case TokenType.NotEqual:
                        operand = ParseFilter(t);
                        break;
                    case TokenType.Less:
                    case TokenType.Greater:
                    case TokenType.LessEqual:
                    case TokenType.GreaterEqual:
                        operand = ParseValue(t);
                        break;
                    default:
                        operand = null;
                        break;
                }
            }
            else
                operand = ParseValue(t);

            // Requires one ')' for each '(' counted above. A missing one is a format error.
            while (openingBracketsCount > 0)
            {
                if (_current.Type != TokenType.PParenthesis)
                {
                    throw new FilterFormatException();
                }

                _current = t.GetNext();
                openingBracketsCount--;

            };
            if (operand == null)
            {
                throw new FilterFormatException();
            }

            // The operand's runtime type selects the resulting expression. The checks run in this
            // order, and an operand that matches none of them reaches the throw at the end.
            if (operand is ValueExpression<int>)
            {
                return new OperatorExpression(Column, operatorToken, ((ValueExpression<int>)operand).TokenValue, _index, DbType.Int32);
            }
            else if (operand is ValueExpression<double>)
            {
                return new OperatorExpression(Column, operatorToken, ((ValueExpression<double>)operand).TokenValue, _index, DbType.Double);
            }
            else if (operand is ValueExpression<string>)
            {
                // A string becomes a plain comparison when it was quoted (Exact) or when the
                // operator is an ordering. An unquoted string becomes a LikeExpression with = and
                // a NotLikeExpression with !=. So "=abc" yields a LikeExpression and ">abc"
                // compares against the text abc.
                if (((ValueExpression<string>)operand).Exact || operatorToken.Type == TokenType.Greater || operatorToken.Type == TokenType.GreaterEqual || operatorToken.Type == TokenType.Less || operatorToken.Type == TokenType.LessEqual)
                {
                    return new OperatorExpression(Column, operatorToken, ((ValueExpression<string>)operand).TokenValue, _index, DbType.String);
                }
                else
                {
                    if (operatorToken.Type == TokenType.Equal)
                    {
                        return new LikeExpression(Column, ((ValueExpression<string>)operand).TokenValue, true, _index);
                    }
                    else
                    {
                        return new NotLikeExpression(Column, ((ValueExpression<string>)operand).TokenValue, true, _index);
                    }
                }
            }
            else if (operand is ValueExpression<bool>)
            {
                return new OperatorExpression(Column, operatorToken, ((ValueExpression<bool>)operand).TokenValue, _index, DbType.Boolean);
            }
            else if (operand is DateTimeValueExpression)
            {
                return new OperatorDateTimeExpression(Column, operatorToken, (DateTimeValueExpression)operand, _index);
            }
            else if (operand is ValueExpression<object>)
            {
                // Null supports only = and !=. For example, '<' followed by an empty pair of
                // quotes is a format error.
                if (operatorToken.Type != TokenType.Equal && operatorToken.Type != TokenType.NotEqual)
                {
                    throw new FilterFormatException();
                }
                return new OperatorExpression(Column, operatorToken, null, _index, Column.DbType);
            }
            else if (operand is LogicalExpression)
            {
                // Reached with = or != followed by @now on a DateTime column. The operand here is
                // the two-hour window built by ParseFilter.
                return new OperatorExpression(Column, operatorToken, (LogicalExpression)operand, _index, Column.DbType);
            }

            throw new FilterFormatException();
        } // ParseUnaryOperator

        /// <summary>
        /// Converts the lookahead token into a value expression for ParseUnaryOperator and advances
        /// past it. It is stricter than ParseFilter: bare text is accepted only on String columns.
        /// A quoted value that does not convert to the column type throws instead of becoming a
        /// text match.
        /// </summary>
        private WhereExpression ParseValue(Tokenizer t)
        {
            if (_current == null)
            {
                throw new FilterFormatException();
            }

            WhereExpression result = null;
            switch (_current.Type)
            {
                case TokenType.IntValue:
                    if (Column.DbType == DbType.Int32)
                    {
                        result = new ValueExpression<int>(Column, int.Parse(_current.Value), true);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.FloatValue:
                    if (Column.DbType == DbType.Double)
                    {
                        result = new ValueExpression<double>(Column, double.Parse(_current.Value), true);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.StringValue:
                    if (Column.DbType == DbType.String)
                    {
                        // Unquoted text is marked not exact. ParseUnaryOperator uses this to
                        // choose a text match for = and !=.
                        result = new ValueExpression<string>(Column, _current.Value, false);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.DateTime:
                    if (Column.DbType == DbType.DateTime)
                    {
                        result = new DateTimeValueExpression(Column, _current.Value);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.Now:
                    if (Column.DbType == DbType.DateTime)
                    {
                        // Unlike the bare @now in ParseFilter, this is a single instant shifted by
                        // Increment, used with ordering operators.
                        result = DateTimeValueExpression.Now(Column, _current.Increment);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.Today:
                    if (Column.DbType == DbType.DateTime)
                    {
                        result = DateTimeValueExpression.Today(Column, _current.Increment);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.ExactValue:
                    if (Column.DbType == DbType.Int32 && int.TryParse(InnerValue(_current.Value), out int number))
                    {
                        result = new ValueExpression<int>(Column, int.Parse(InnerValue(_current.Value)), true);
                    }
                    else if (Column.DbType == DbType.String)
                    {
                        result = new ValueExpression<string>(Column, InnerValue(_current.Value), true);
                    }
                    else if (Column.DbType == DbType.Boolean && (InnerValue(_current.Value) == "1" || InnerValue(_current.Value) == "0"))
                    {
                        result = new ValueExpression<bool>(Column, InnerValue(_current.Value) != "0", true);
                    }
                    else if (Column.DbType == DbType.DateTime && DateTimeValueExpression.TryParse(InnerValue(_current.Value), out DateTimeValueExpression dateTimeValue) && dateTimeValue.OutputType == DbType.DateTime)
                    {
                        result = dateTimeValue;
                    }
                    else if (Column.DbType == DbType.Double && double.TryParse(InnerValue(_current.Value), out double floatValue))
                    {
                        result = new ValueExpression<double>(Column, floatValue, true);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.Yes:
                    if (Column.DbType == DbType.Boolean)
                    {
                        result = new ValueExpression<bool>(Column, true, true);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.No:
                    if (Column.DbType == DbType.Boolean)
                    {
                        result = new ValueExpression<bool>(Column, false, true);
                    }
                    else
                    {
                        throw new FilterFormatException();
                    }

                    break;

                case TokenType.NullValue:
                    // An empty quoted value stands for null. ParseUnaryOperator checks for
                    // ValueExpression<object> to allow only = and != with it.
                    result = new ValueExpression<object>(Column, null, true);
                    break;

                default:
                    throw new FilterFormatException();
            }

            if (result == null)
            {
                throw new FilterFormatException();
            }

            // Only a successful conversion consumes the token; every failure above throws before
            // reaching here.
            _current = t.GetNext();

            return result;
        } // ParseValue

        /// <summary>
        /// When the value starts with a double quote, its first and last characters are removed, so
        /// a quoted abc becomes abc. Escaped quotes inside are kept as typed. Unquoted input is
        /// returned unchanged.
        /// </summary>
        private string InnerValue(string exactValue)
        {
            if (!exactValue.StartsWith("\""))
            {
                return exactValue;
            }

            return exactValue.Substring(1, exactValue.Length - 2);
        }
    } // Parser
}
