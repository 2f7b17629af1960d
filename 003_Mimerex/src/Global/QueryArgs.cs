using System.Collections.Generic;

namespace Mimerex.Global
{
    /// <summary>
    /// Named query parameters (Dapper takes them as a dictionary), e.g.
    /// new QueryArgs { { "articleId", id } }.
    /// </summary>
    public class QueryArgs : Dictionary<string, object>
    {
    }
}
