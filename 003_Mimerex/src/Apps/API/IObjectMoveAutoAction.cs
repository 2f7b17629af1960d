using System;
using Microsoft.Data.SqlClient;

namespace Mimerex.Apps.API
{
    /// <summary>
    /// A script asked before an object moves (false with a message refuses the move) and told
    /// after it moved.
    /// </summary>
    public interface IObjectMoveAutoAction
    {
        Tuple<bool, string> OnObjectMoving(SqlConnection con, int objectId, int newParentObjectId, int personId);
        void OnObjectMoved(SqlConnection con, int objectId, int oldParentObjectId, int personId);
    }
}
