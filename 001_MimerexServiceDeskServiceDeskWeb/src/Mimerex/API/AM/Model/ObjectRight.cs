using System;

namespace Mimerex.API.AM.Model.ObjectRight
{
    /// <summary>
    /// Rights on an object; each maps to a column of tblUserNodeRight (see API.AM.ObjectRight).
    /// </summary>
    [Flags]
    public enum Right
    {
        Read = 1,
        ReadOnly = 2,
        Edit = 4,
        Modify = 8,
        ChangeProperty = 16,
        WriteGeneralInfoObject = 32,
        Move = 64,
        Delete = 128,
        CreateObject = 256,
        Paste = 512,
        Full = Read | Edit | Move | Delete | CreateObject
    }
}
