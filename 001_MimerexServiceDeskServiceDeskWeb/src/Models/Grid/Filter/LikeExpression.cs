using Dapper;
using System.Data;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter
{
    /// <summary>
    /// The column's text matches the filter text, in which '*' stands for any text and '?' for
    /// any one character; appendPercent also lets any text follow. A column of realType other
    /// than text is compared as its text (a date as "dd.MM.yyyy HH:mm:ss").
    /// </summary>
    public class LikeExpression : WhereExpression
    {
        private const char EscapeChar = '\\';

        private readonly string _value;
        private readonly bool _appendPercent;
        private readonly int _index;
        private readonly DbType? _realType;

        public LikeExpression(ColumnDefinition column, string value, bool appendPercent, int index, DbType? realType = null)
            : base(column)
        {
            _value = value ?? string.Empty;
            _appendPercent = appendPercent;
            _index = index;
            _realType = realType;
            OutputType = DbType.Boolean;
        }

        public override string Render(DynamicParameters parameters)
        {
            string paramName = Column.ParamName + "_" + _index;
            parameters.Add(paramName, Pattern(), DbType.String);
            return ColumnText() + " LIKE @" + paramName + " ESCAPE '" + EscapeChar + "'";
        }

        private string Pattern()
        {
            System.Text.StringBuilder pattern = new System.Text.StringBuilder();
            foreach (char c in _value.Trim())
            {
                switch (c)
                {
                    case '*':
                        pattern.Append('%');
                        break;
                    case '?':
                        pattern.Append('_');
                        break;
                    case '%':
                    case '_':
                    case '[':
                    case EscapeChar:
                        pattern.Append(EscapeChar).Append(c);
                        break;
                    default:
                        pattern.Append(c);
                        break;
                }
            }
            if (_appendPercent)
                pattern.Append('%');
            return pattern.ToString();
        }

        private string ColumnText()
        {
            string column = Column.EscapedDisplayDbColumn;
            switch (_realType)
            {
                case null:
                case DbType.String:
                    return column;
                case DbType.DateTime:
                case DbType.Date:
                    return "CONVERT(nvarchar(10), " + column + ", 104) + ' ' + CONVERT(nvarchar(8), " + column + ", 108)";
                default:
                    return "CAST(" + column + " AS nvarchar(max))";
            }
        }
    }
}
