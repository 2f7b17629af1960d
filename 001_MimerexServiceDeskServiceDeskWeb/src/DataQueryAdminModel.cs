/*
 * Data carriers: a query id with person and role id lists, and an id-name pair.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

public class DataQueryAddPermissionModel
{
    public int QueryId { get; set; }

    public List<int> PersonIds { get; set; }

    public List<int> RoleIds { get; set; }

    public bool RunQuery { get; set; } = true;

    /// <summary>
    /// Only QueryId is set here; both id lists stay null.
    /// </summary>
    public DataQueryAddPermissionModel(int id)
    {
        QueryId = id;            
    }
}

public class DataQueryDetail
{
    public int Id { get; set; }

    public string Name { get; set; }
}
