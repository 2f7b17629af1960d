using System;
using Microsoft.Data.SqlClient;

namespace Mimerex.Apps.API
{
    /// <summary>
    /// A script asked before a property of an object changes (false with a message refuses the
    /// new value) and told after it changed.
    /// </summary>
    public interface IObjectPropertyAutoAction
    {
        Tuple<bool, string> OnObjectPropertyModifying(SqlConnection con, int propertyId, int personId, string newValue);
        void OnObjectPropertyModified(SqlConnection con, int propertyId, int personId);
    }
}
