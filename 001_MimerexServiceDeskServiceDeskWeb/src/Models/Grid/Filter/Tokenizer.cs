/*
 * Splits a grid filter string into tokens for the Parser, reading a StringStream one character at
 * a time. Parentheses, operators, whitespace, quoted values and the and/or/not keywords are read
 * the same way for every column. The DbType hint given at construction decides how anything else
 * is read: as a number, a yes/no value, a date or @now/@today keyword, or free text. Reset must be
 * called before GetNext because it creates the stream, and GetNext returns null once input runs
 * out. TokenEnumerator exposes the same sequence as an IEnumerator, and the public ss field lets
 * Parser save and restore the stream position.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using NPOI.HSSF.Record.PivotTable;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter
{

    /// <summary>
    /// Enumerator that pulls tokens from a Tokenizer through GetNext. It keeps no position of its
    /// own, so reading tokens from the tokenizer directly advances the same stream.
    /// </summary>
    public class TokenEnumerator : IEnumerator<Token>
    {
        Tokenizer _parser;

        Token _current;

        public TokenEnumerator(Tokenizer p)
        {
            _parser = p;
        }

        public Token Current
        {
            get
            {
                return _current;
            }
        }

        public void Dispose()
        { }

        object IEnumerator.Current
        {
            get
            {
                return _current;
            }
        }

        /// <summary>
        /// Stops at the first null from GetNext; Current then still holds the last token read.
        /// </summary>
        public bool MoveNext()
        {
            var t = _parser.GetNext();
            if (t == null)
            {
                return false;
            }
            _current = t;
            return true;
        }

        /// <summary>
        /// Delegates to Tokenizer.Reset, which builds a new stream over the input, so reading
        /// starts again from the first character.
        /// </summary>
        public void Reset()
        {
            _parser.Reset();
        }
    }

    public class Tokenizer : IEnumerable<Token>
    {
        static Regex FloatRegex = new Regex(@"^(?<value>[0-9]+[,\.][0-9]+)(?<rest>[^0-9]|$)");

        static Regex NumberRegex = new Regex(@"^(?<value>[0-9]+)(?<rest>[^0-9]|$)");

        static Regex StringRegex = new Regex(@"^[^\(\)<>=!]+");

        static Regex QuotedStringRegex = new Regex(@"^""(?<value>(?:[^\\""]|\\""|\\)*?)""");

        /// <summary>
        /// Marks where a free-text value ends. That is at the first parenthesis, together with any
        /// whitespace before it, or at a leading not. It is also at whitespace followed by not, or
        /// or and, when that keyword is followed by a space, operator, parenthesis or the end. In
        /// "John and Mary" the match starts at the space before and, so the value read is John.
        /// </summary>
        static Regex FindSpecialString = new Regex(@"(\s*(\(|\)))|((\)|^)\s+(not|or|and)(?=[ <>=!\)\(]|$))|^not(?=[ <>=!\)\(]|$)|(\s+(not|or|and)(?=[ <>=!\)\(]|$))", RegexOptions.IgnoreCase);

        public string Input
        {
            get; private set;
        }

        /// <summary>
        /// Current read position. Reset replaces it, and Parser.ParseParanthesis saves and restores
        /// its Index directly.
        /// </summary>
        public StringStream ss;

        /// <summary>
        /// Column type that selects how values are read. With Object, the default, no values are
        /// read at all, only punctuation, operators, quoted text and keywords.
        /// </summary>
        DbType _typeHint = DbType.Object;



        public Tokenizer(string input, DbType typeHint)
        {
            Input = input;
            _typeHint = typeHint;
        }

        public IEnumerator<Token> GetEnumerator()
        {
            return new TokenEnumerator(this);
        } // GetEnumerator

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new TokenEnumerator(this);
        } // GetEnumerator

        public void Reset()
        {
            ss = new StringStream(Input);
        } // Reset

        /// <summary>
        /// True when the character after the current one is '\0'. Parser.Parse requires this,
        /// together with a null lookahead, before it accepts a parse.
        /// </summary>
        public bool EOF
        {
            get
            {
                return ss.Peek == '\0';
            }
        }

        /// <summary>
        /// Gets the next token
        /// </summary>
        /// <param name="skipeWhiteSpace">do not return any token of type TokenType.WhiteSpace</param>
        /// <returns></returns>
        public Token GetNext(bool skipeWhiteSpace = true)
        {

            // Each loop turn examines ss.Current. A multi-character token moves the stream to its
            // own last character, and the Move after the loop steps past it, so the next call
            // starts on the following character. Characters that give no token are passed over by
            // the while condition, and so is whitespace when skipped. Returns null when the stream
            // is no longer valid.
            Token result = null;
            do
            {
                result = null;

                if (!ss.Valid)
                {
                    break;
                }

                switch (ss.Current)
                {
                    case '(':
                        result = new Token(TokenType.LParenthesis, ss.Current);
                        break;
                    case ')':
                        result = new Token(TokenType.PParenthesis, ss.Current);
                        break;
                    case '!':
                        // '!' followed by '=' is NotEqual. On its own it is Not, the same as the
                        // keyword not.
                        if (ss.Peek == '=')
                        {
                            ss.Move(); result = new Token(TokenType.NotEqual, "!=");
                        }
                        else
                        {
                            result = new Token(TokenType.Not, "!");
                        }
                        break;
                    case '=':
                        // Both = and == give Equal.
                        if (ss.Peek == '=')
                        {
                            ss.Move(); result = new Token(TokenType.Equal, "==");
                        }
                        else
                        {
                            result = new Token(TokenType.Equal, ss.Current);
                        }
                        break;
                    case ' ':
                        result = new Token(TokenType.WhiteSpace, ' ');
                        break;
                    case '\t':
                        result = new Token(TokenType.WhiteSpace, '\t');
                        break;
                    case '"':
                        // A quote with no closing partner yields null, so the quote character is
                        // skipped and reading continues after it.
                        result = ParseQuotedValue();
                        break;
                    default:
                        // Keywords match case-insensitively and only when followed by a space,
                        // operator, parenthesis or the end. So words such as order or android are
                        // not split into a keyword and a remainder. Moving by the length minus one
                        // leaves the stream on the keyword's last character.
                        Match match = Regex.Match(ss.Rest, @"^(?<value>or)(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            ss.Move(match.Groups["value"].Length - 1);
                            result = new Token(TokenType.Or, match.Groups["value"].Value);
                        }
                        else if ((match = Regex.Match(ss.Rest, @"^(?<value>and)(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                        {
                            ss.Move(match.Groups["value"].Length - 1);
                            result = new Token(TokenType.And, match.Groups["value"].Value);
                        }
                        else if ((match = Regex.Match(ss.Rest, @"^(?<value>not)(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                        {
                            ss.Move(match.Groups["value"].Length - 1);
                            result = new Token(TokenType.Not, match.Groups["value"].Value);
                        }
                        else
                        {
                            // <> is NotEqual for every type hint. The other comparison operators
                            // need an Int32, Double, DateTime or String hint; with a Boolean or
                            // Object hint, '<' or '>' produces no token and is skipped.
                            if (ss.Current == '<' && ss.Peek == '>')
                            {
                                ss.Move();
                                result = new Token(TokenType.NotEqual, "<>");
                            }
                            else if (_typeHint == DbType.Int32 || _typeHint == DbType.Double || _typeHint == DbType.DateTime || _typeHint == DbType.String)
                            {
                                switch (ss.Current)
                                {
                                    case '<':
                                        if (ss.Peek == '=')
                                        {
                                            ss.Move();
                                            result = new Token(TokenType.LessEqual, "<=");
                                        }
                                        else
                                        {
                                            result = new Token(TokenType.Less, ss.Current);
                                        }
                                        break;
                                    case '>':
                                        if (ss.Peek == '=')
                                        {
                                            ss.Move();
                                            result = new Token(TokenType.GreaterEqual, ">=");
                                        }
                                        else
                                        {
                                            result = new Token(TokenType.Greater, ss.Current);
                                        }
                                        break;
                                }

                            }

                            if (result == null)
                            {
                                switch (_typeHint)
                                {

                                    case DbType.Int32:
                                        {
                                            // Takes the run of characters up to a parenthesis,
                                            // operator or space. If it parses as an int it becomes
                                            // IntValue, otherwise StringValue, so "12abc" becomes
                                            // a string token that ParseFilter later matches as
                                            // text.
                                            string value = GeIntValue();
                                            ss.Move(value.Length - 1);
                                            if (int.TryParse(value.Trim(), out int number))
                                            {
                                                result = new Token(TokenType.IntValue, value);
                                            }
                                            else
                                            {
                                                result = new Token(TokenType.StringValue, value);
                                            }
                                            break;

                                        }
                                    case DbType.Double:
                                        {
                                            // Reads the same run of characters as for Int32,
                                            // tested with double.TryParse under the current
                                            // culture.
                                            string value = GeIntValue();
                                            ss.Move(value.Length - 1);
                                            if (double.TryParse(value.Trim(), out double number))
                                            {
                                                result = new Token(TokenType.FloatValue, value);
                                            }
                                            else
                                            {
                                                result = new Token(TokenType.StringValue, value);
                                            }
                                            break;
                                        }

                                    case DbType.Boolean:
                                        // Boolean values are a single 0 or 1, the localized yes or
                                        // no words, then the English yes and no, each word only
                                        // when followed by a delimiter. A lone digit consumes one
                                        // character, so 10 reads as a Yes token followed by a No
                                        // token. A character matching none of these gives no token
                                        // and is skipped.
                                        if (ss.Current == '0')
                                        {
                                            result = new Token(TokenType.No, ss.Current);
                                        }
                                        else if (ss.Current == '1')
                                        {
                                            result = new Token(TokenType.Yes, ss.Current);
                                        }
                                        else if ((match = Regex.Match(ss.Rest, @"^(?<value>" + Localization.Yes + @")(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                                        {
                                            ss.Move(match.Groups["value"].Length - 1);
                                            result = new Token(TokenType.Yes, match.Groups["value"].Value);
                                        }
                                        else if ((match = Regex.Match(ss.Rest, @"^(?<value>" + Localization.No + @")(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                                        {
                                            ss.Move(match.Groups["value"].Length - 1);
                                            result = new Token(TokenType.No, match.Groups["value"].Value);
                                        }
                                        else if ((match = Regex.Match(ss.Rest, @"^(?<value>yes)(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                                        {
                                            ss.Move(match.Groups["value"].Length - 1);
                                            result = new Token(TokenType.Yes, match.Groups["value"].Value);
                                        }
                                        else if ((match = Regex.Match(ss.Rest, @"^(?<value>no)(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                                        {
                                            ss.Move(match.Groups["value"].Length - 1);
                                            result = new Token(TokenType.No, match.Groups["value"].Value);
                                        }
                                        else
                                        {
                                            result = null;
                                        }

                                        break;

                                    case DbType.DateTime:
                                        // @now may carry an increment. The stream first moves to
                                        // the last character of @now, then across the whole
                                        // increment text. That text is parsed after dropping
                                        // spaces and turning an en dash into a minus, so "@now –
                                        // 3" gives Increment -3. A number too large for Int32
                                        // fails TryParse and leaves Increment at 0.
                                        if ((match = Regex.Match(ss.Rest, @"^(?<value>@now)(?<increment>\s*[\+-–]\s*\d+)?(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                                        {
                                            ss.Move(match.Groups["value"].Length - 1);
                                            result = new Token(TokenType.Now, match.Groups["value"].Value);
                                            int increment = 0;
                                            if (!string.IsNullOrEmpty(match.Groups["increment"].Value))
                                            {
                                                ss.Move(match.Groups["increment"].Length);
                                                Int32.TryParse(match.Groups["increment"].Value.Replace(" ", "").Replace("–", "-"), out increment);
                                                result.Increment = increment;
                                            }
                                        }
                                        else if (ForceType(DbType.DateTime) && (match = Regex.Match(ss.Rest, @"^(?<value>@today)(?<increment>\s*[\+-–]\s*\d+)?(?<after>[ <>=!\)\(]|$)", RegexOptions.IgnoreCase)).Success)
                                        {
                                            ss.Move(match.Groups["value"].Length - 1);
                                            result = new Token(TokenType.Today, match.Groups["value"].Value);
                                            int increment = 0;
                                            if (!string.IsNullOrEmpty(match.Groups["increment"].Value))
                                            {
                                                ss.Move(match.Groups["increment"].Length);
                                                Int32.TryParse(match.Groups["increment"].Value.Replace(" ", "").Replace("–", "-"), out increment);
                                                result.Increment = increment;
                                            }
                                        }
                                        else
                                        {
                                            // Other text up to the next special string is tried as
                                            // a date. Text that TryParse reports with OutputType
                                            // String, or that does not parse at all, becomes
                                            // StringValue. ParseFilter turns that into a
                                            // LikeExpression, which at top level Parse replaces
                                            // with (0=1).
                                            string s = UntilSpecialString(ss.Rest);
                                            ss.Move(s.Length - 1);
                                            DateTimeValueExpression dateTime = null;
                                            if (DateTimeValueExpression.TryParse(s, out dateTime))
                                            {
                                                if (dateTime.OutputType == DbType.String)
                                                {
                                                    result = new Token(TokenType.StringValue, s);
                                                }
                                                else
                                                {
                                                    result = new Token(TokenType.DateTime, s);
                                                }
                                            }
                                            else
                                            {
                                                result = new Token(TokenType.StringValue, s);
                                            }
                                        }
                                        break;

                                    case DbType.String:
                                        // String columns take all text up to the next special
                                        // string as one token, so inner spaces are kept: "John
                                        // Smith" stays a single value.
                                        string stringValue = UntilSpecialString(ss.Rest);
                                        ss.Move(stringValue.Length - 1);
                                        result = new Token(TokenType.StringValue, stringValue);
                                        break;
                                }
                            }
                        }
                        break;
                }

                // Whitespace tokens are returned only when skipeWhiteSpace is false; otherwise the
                // loop keeps going.
                if (result != null && (!skipeWhiteSpace || result.Type != TokenType.WhiteSpace))
                {
                    break;
                }
            } while (ss.Move());

            // Steps past the last character of the token just built, so the next call starts after
            // it.
            ss.Move();
            return result;
        } // GetNext

        /// <summary>
        /// True when the hint is Object or equals the given type.
        /// </summary>
        bool ForceType(DbType parsed)
        {
            return _typeHint == DbType.Object || _typeHint == parsed;
        }

        /// <summary>
        /// Returns the leading run of characters that are not parentheses, &lt;, &gt;, =, ! or
        /// space, or null when there is none. The Int32 and Double branches use it, and the caller
        /// does the numeric check.
        /// </summary>
        string GeIntValue()
        {
            Regex gregex = new Regex(@"^[^\(\)<>=! ]+");
            Match gmatch = gregex.Match(ss.Rest);

            if (gmatch.Success)
            {
                return gmatch.Value;
            }
            return null;
        }

        /// <summary>
        /// Cuts the input at the first FindSpecialString match. For example, "abc) or x" gives abc.
        /// With no match, the whole remaining input is one value.
        /// </summary>
        string UntilSpecialString(string input)
        {
            Match match = FindSpecialString.Match(input);
            if (match.Success)
            {
                return input.Substring(0, match.Index);
            }
            else
            {
                return input;
            }
        }


        private Token ParseUnquotedString(StringStream lss)
        {

            Match match = StringRegex.Match(lss.Rest);
            if (match.Success)
            {
                string value = UntilSpecialString(match.Value);
                lss.Move(value.Length - 1);
                return new Token(TokenType.StringValue, value);
            }
            return null;
        } // ParseUnquotedString

        private Token ParseIntValue(StringStream lss)
        {
            Match match = NumberRegex.Match(lss.Rest);
            if (match.Success)
            {
                // if it was a integer it should be followed by a white space or a special token
                // the way NumberRegex is built the value should be followed by something different from a set of numbers
                lss.Move(match.Groups["value"].Length - 1);
                return new Token(TokenType.IntValue, match.Groups["value"].Value);
            }
            return null;
        } // ParseIntValue

        private Token ParseFloatValue(StringStream lss)
        {

            Match match = FloatRegex.Match(lss.Rest);
            if (match.Success)
            {
                // if it was a integer it should be followed by a white space or a special token
                // the way NumberRegex is built the value should be followed by something different from a set of numbers
                lss.Move(match.Groups["value"].Length - 1);
                return new Token(TokenType.FloatValue, match.Groups["value"].Value);
            }

            match = NumberRegex.Match(ss.Rest);
            if (match.Success)
            {
                ss.Move(match.Groups["value"].Length - 1);
                return new Token(TokenType.FloatValue, match.Groups["value"].Value);
            }

            return null;
        }

        private Token ParseValue()
        {
            Match match = FloatRegex.Match(ss.Rest);
            if (match.Success)
            {
                // if it was a integer it should be followed by a white space or a special token
                // the way NumberRegex is built the value should be followed by something different from a set of numbers
                ss.Move(match.Groups["value"].Length - 1);
                return new Token(TokenType.FloatValue, match.Groups["value"].Value);
            }

            match = NumberRegex.Match(ss.Rest);
            if (match.Success)
            {
                // if it was a integer it should be followed by a white space or a special token
                // the way NumberRegex is built the value should be followed by something different from a set of numbers
                ss.Move(match.Groups["value"].Length - 1);
                return new Token(TokenType.IntValue, match.Groups["value"].Value);
            }

            match = StringRegex.Match(ss.Rest);
            if (match.Success)
            {
                string value = UntilSpecialString(match.Value);
                ss.Move(value.Length - 1);
                return new Token(TokenType.StringValue, value);
            }
            return null;
        } // ParseValue

        /// <summary>
        /// Reads a double-quoted value in which \" stands for an escaped quote, and moves the
        /// stream to the closing quote. A non-empty value becomes ExactValue with the quotes kept
        /// in its text; the Parser strips them with InnerValue. Without a closing quote nothing
        /// matches and null is returned.
        /// </summary>
        private Token ParseQuotedValue()
        {
            Match match = QuotedStringRegex.Match(ss.Rest);
            if (match.Success)
            {
                ss.Move(match.Length - 1);
                if (match.Groups["value"].Length == 0)
                {
                    //this is not strictly a TokenType.ExactValue token but more like a TokenType.Null token....
                    return new Token(TokenType.NullValue, match.Value);
                }
                else
                {
                    return new Token(TokenType.ExactValue, match.Value);
                }
            }

            return null;
        } // ParseQuotedValue
    } // Tokenizer
}
