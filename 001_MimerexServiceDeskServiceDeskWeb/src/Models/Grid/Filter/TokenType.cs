/*
 * Token kinds for grid filter text: literals, parentheses, comparisons, logical operators, keyword
 * values such as Now, Today and null, and whitespace.
 */
namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Grid.Filter
{
    public enum TokenType
    {
        IntValue,
        FloatValue,
        StringValue,
        ExactValue,
        LParenthesis,
        PParenthesis,
        Less,
        Greater,
        LessEqual,
        GreaterEqual,
        Equal,
        Not,
        NotEqual,
        And,
        Or,
        Yes,
        No,
        Now,
        Today,
        NullValue,
        WhiteSpace,
        DateTime
    }
}
