/*
 * Reads tree objects from tblNode and related views for autocomplete lists and for lookups by id.
 * Each method opens its own ConnectionScope and runs one Dapper query on that scope's connection
 * and transaction. Search methods take a free-text sample that matches every row when it is null
 * or empty, and otherwise uses a case- and accent-insensitive LIKE. Single-id methods return the
 * first row, or null when there is none. SuggestComputersOrUsersAsync builds its SQL from private
 * fragment builders whose pieces must be used in matching pairs, and user values travel only as
 * Dapper parameters.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Object;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    /// <summary>
    /// Row of tblNode, plus static query helpers that return typed suggestion models, dynamic
    /// Dapper rows or plain strings.
    /// </summary>
    public class tblNode
    {
        public virtual int intNodeId { get; set; }
        /// <summary>
        /// Nullable parent link; GetNodeSuggestionForMoving reads this column to leave out the
        /// parent of the node being moved.
        /// </summary>
        public virtual int? lintParentId { get; set; }
        public virtual int? lintClassId { get; set; }
        public virtual string txtName { get; set; }
        /// <summary>
        /// Slash-separated location of the node in the tree; GetNodeFullName puts it in front of
        /// txtName to build the full name.
        /// </summary>
        public virtual string txtPath { get; set; }
        public virtual int? lintIconId { get; set; }
        public virtual bool IsTemplate { get; set; }
        public virtual bool IsHidden { get; set; }
        public virtual bool IsRemoved { get; set; }
        public virtual string txtLDAPGUID { get; set; }
        /// <summary>A property that the object's class requires is not filled in.</summary>
        public virtual bool RequiredPropertyAlert { get; set; }

        /// <summary>
        /// Target of the Dapper mapping in GetNodeSuggestionAsync, which matches columns to
        /// properties by name. That query fills Id, Name, Info, Path, IconId and, when health is
        /// requested, HealthId and HealthTooltip; any property without a column keeps its default.
        /// </summary>
        public class SuggestNodeModel
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Info { get; set; }
            public string Path { get; set; }
            public string IconUrl { get; set; }
            public int? IconId { get; set; }
            public string NameWithPath { get; set; }
            public ObjectHealthViewModel Health { get; set; }
            public string HealthTooltip { get; set; }
            public int? HealthId { get; set; }
            public string NumberOfCores { get; set; }
            public bool IsComputer { get; set; }
        }
        /// <summary>
        /// Shape of one user suggestion. The user queries below return dynamic rows with the same
        /// UserName, Location and PersonalNumber column names, but they alias the name as
        /// ObjectName.
        /// </summary>
        public class SuggestAmUserModel
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Path { get; set; }
            public string NameWithPath { get; set; }
            public string UserName { get; set; }
            public string PersonalNumber { get; set; }
            public string Location { get; set; }
        }

        /// <summary>
        /// Searches devices through the database function ftDeviceSearch, passing the literal
        /// arguments 0 and 50 with the sample, the current person, the requester and the classIds
        /// string. Results keep the function's ItemOrder ordering.
        /// </summary>
        public async static Task<IEnumerable<SuggestNodeModel>> GetNodeSuggestionAsync(string suggest, int requesterId, string classIds, bool showHealth, CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                // The culture id of the current person is sent as @localeId so the health status
                // description comes back in that person's language.
                var param = new { sug = suggest, personId = PersonPrincipal.CurrentPersonId, reqId = requesterId, classIds = classIds, localeId = PersonPrincipal.CurrentPerson.LocaleId() };

                // The health columns and the two health joins are added under the same three-part
                // condition. The select list refers to the vnh and nhsl aliases, so changing one
                // condition without the other produces invalid SQL.
                string getNodeQuerry = @"
                    SELECT DeviceId Id, DeviceName Name, DeviceInfo Info, ISNULL(DevicePath, '') AS Path, DeviceIconId IconId
                    " + (showHealth && ActivationHelper.IsSdActivated && ActivationHelper.IsConfigurationManagementActivated ? @",
						vnh.NodeHealthStatusId HealthId,
						nhsl.Description HealthTooltip" : "") + @"
                    FROM ftDeviceSearch(@sug, 0, 50, @personId, @reqId, @classIds)
                    " + (showHealth && ActivationHelper.IsSdActivated && ActivationHelper.IsConfigurationManagementActivated ? @"
                        left join vNodeHealth vnh on vnh.NodeId = DeviceId
                        left join NodeHealthStatusLoc nhsl on nhsl.NodeHealthStatusId = vnh.NodeHealthStatusId and nhsl.LocaleId = @localeId" : "") + @"
                    ORDER BY ItemOrder ASC";

                // Dapper maps HealthId and HealthTooltip only when those columns are present;
                // otherwise both keep their defaults.
                var res = await scope.Connection.QueryAsync<SuggestNodeModel>(new CommandDefinition(getNodeQuerry, param, scope.Transaction, cancellationToken: cancellationToken));
                return res;
            }
        }

        /// <summary>
        /// Delegates the whole search to the stored procedure Internal.spSearchObjectByName,
        /// passing the caller's rights as flags so the procedure can filter the rows.
        /// </summary>
        public async static Task<IEnumerable<MoveObjectSuggestModel>> GetObjectSuggestionAsync(string suggest, CancellationToken cancellationToken, bool templates)
        {
            // The three rights flags are computed before the connection is opened and are sent as
            // procedure arguments.
            bool isAMAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(Database.tPerson.GlobalRoles.AssetAdministrators);
            bool usingNodeRights = tPerson.UsingNodeRights();
            bool isAMUser = PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole();

            using (var scope = ConnectionScope.Get())
            {
                // A null suggest is turned into an empty string before it reaches the procedure.
                // The limit is fixed at 50, hidden objects are always requested, and the tree root
                // label is the localized name wrapped in angle brackets.
                var param = new { searchedText = string.IsNullOrEmpty(suggest) ? "" : suggest, top = 50,
                    personId = PersonPrincipal.CurrentPersonId, includeHidden = 1,
                    isAmAdmin = isAMAdmin, haveAnyAmRole = isAMUser, nodeRightsOn = usingNodeRights, treeRootName = $"<{Localization.TreeRoot}>", templates
                };
                string getOvjectQuerry = @"
                    exec Internal.spSearchObjectByName @searchedText,@top,@personId,@includeHidden,@isAmAdmin,@haveAnyAmRole,@nodeRightsOn,@treeRootName,@templates";

                var res = await scope.Connection.QueryAsync<MoveObjectSuggestModel>(new CommandDefinition(getOvjectQuerry, param, scope.Transaction, cancellationToken: cancellationToken));
                return res;
            }
        }
        
        /// <summary>
        /// Returns at most 20 active users or computers whose name contains the sample. The result
        /// can optionally be limited to nodes used in licenses or reduced by one license's items,
        /// and one node can be added through a union.
        /// </summary>
        public async static Task<IEnumerable<MoveObjectSuggestModel>> SuggestComputersOrUsersAsync(string suggest, int? addToSuggestion, bool? onlyComputers,
            bool? onlyUsers, bool? usedInLicenses, bool? loadCores, int? excludeLicenseId, CancellationToken cancellationToken)
        {
            // overenie opravneni  
            bool isAMAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(Database.tPerson.GlobalRoles.AssetAdministrators);
            // When node rights are off, a non-admin is not limited by the read-rights view (see
            // the join condition in the query).
            bool usingNodeRights = tPerson.UsingNodeRights();
            bool isAMUser = PersonPrincipal.Current.LocalIdentity.Details.HaveAnyAMRole();

            using (var scope = ConnectionScope.Get())
            {
                var param = new
                {
                    sample = suggest,
                    personId = PersonPrincipal.CurrentPersonId,
                    addToSuggestion = addToSuggestion,
                    licenseId = excludeLicenseId
                };


                // The two LoadCores calls form a pair: the first adds the PK.txtValue Cores
                // column, the second adds the join that defines PK. The class condition from
                // UserComputerCondition is wrapped in parentheses because it may contain OR, which
                // would otherwise bind looser than the following ANDs.
                string querry = $@"
select top 20
	n.intNodeId Id,
	n.txtName Name,
	n.lintIconId ImgId,
	n.txtPath Path,
    c.bComputer IsComputer
    {LoadCores(true, true)}
from tblNode n
    {UsedInLicenses(isAMAdmin, usedInLicenses.GetValueOrDefault())}
	{(!isAMAdmin && usingNodeRights ? "join vPersonNodeRight_Read nr on nr.liNodeId=n.intNodeId and nr.liPersonId=@personId" : " ")}
	join tblClass c on c.intClassId = n.lintClassId 
    {LoadCores(true, false)}
where ({UserComputerCondition(onlyComputers.GetValueOrDefault(), onlyUsers.GetValueOrDefault())} and n.IsActive = 1 {ExcludeLicenseCondtion(excludeLicenseId)}) and (n.txtName like N'%'+@sample+N'%' collate Latin1_General_CI_AI
        or @sample is null or @sample='')

   {AddToSuggestion(isAMAdmin, addToSuggestion)}
";
                // The result is returned from inside the using block. Dapper's QueryAsync is
                // buffered by default, so the rows are read before the scope is disposed.
                var res = await scope.Connection.QueryAsync<MoveObjectSuggestModel>(new CommandDefinition(querry, param, scope.Transaction, cancellationToken: cancellationToken));
                return res;
            }
        }

        /// <summary>
        /// Returns a fragment that starts with " and", so it can be appended directly to the WHERE
        /// clause. With no license id it returns nothing and no nodes are excluded.
        /// </summary>
        private static string ExcludeLicenseCondtion(int? licenseId)
        {
            if (!licenseId.HasValue)
            {
                return "";
            }
            // ISNULL(NodeId, 0) matters because a single NULL in a NOT IN list makes the test
            // unknown for every row, which would exclude all nodes.
            return $" and n.intNodeId not in (select distinct ISNULL(NodeId, 0) from tblLicHistItem where lintLicHistId = @licenseId)";
        }

        private static string AddToSuggestion(bool isAMAdmin, int? addToSuggestion)
        {
            if (!addToSuggestion.HasValue)
            {
                return "";
            }
            // The column list and both LoadCores fragments must stay the same as in the main
            // query, because UNION requires the same number and kind of columns.
            return $@"union 

select
	n.intNodeId Id,
	n.txtName Name,
	n.lintIconId ImgId,
	n.txtPath Path,
    c.bComputer IsComputer
    {LoadCores(true, true)}
from tblNode n
	join tblClass c on c.intClassId = n.lintClassId 
    {LoadCores(true, false)}
where n.intNodeId = @addToSuggestion and (n.txtName like N'%'+@sample+N'%' collate Latin1_General_CI_AI
        or @sample is null or @sample='')";
        }

        /// <summary>
        /// When license use is requested, an inner join to tblLicHistItem keeps only nodes that
        /// appear in license items. Non-admins also go through tblLicHist and vLicRight_Read for
        /// the current person; admins get a blank fragment instead.
        /// </summary>
        private static string UsedInLicenses(bool isAMAdmin, bool usedInLicenses)
        {
            if (!usedInLicenses)
            {
                return " ";
            }
            return $@"join tblLicHistItem LHI on LHI.NodeId = n.intNodeId
             {(isAMAdmin ? @" " : @"left join tblLicHist LH on LHI.intLicHistItemId = LH.intLicHistId
	         INNER JOIN vLicRight_Read LRR ON ISNULL(LRR.NodeId, 0) = ISNULL(LH.OrganizationNodeId, 0) AND LRR.PersonId = @personId")}";
        }

        /// <summary>
        /// Returns either the Cores select fragment (select true, with a leading comma) or the
        /// matching join fragment (select false). Both fragments use the alias PK, and both are
        /// empty when showProcessor is false.
        /// </summary>
        private static string LoadCores(bool showProcessor, bool select)
        {
            if (showProcessor)
            {
                if (!select)
                {
                    return $@"left join vPropertyKind PK on PK.lintNodeId = n.intNodeId and intKindCode = 156";
                }
                return @", PK.txtValue Cores";
            }
            return string.Empty;
        }
        /// <summary>
        /// With neither flag set it allows class 7 or computer classes. onlyUsers is checked before
        /// onlyComputers, so when both are true the result is "c.intClassId = 7" and computers are
        /// left out.
        /// </summary>
        private static string UserComputerCondition(bool onlyComputers, bool onlyUsers)
        {
            if (!onlyComputers && !onlyUsers)
            {
                return $"c.intClassId = 7 or c.bComputer = 1";
            }
            if (onlyUsers)
            {
                return $"c.intClassId = 7";
            }
            if (onlyComputers)
            {
                return "c.bComputer = 1";
            }
            return "1 != 1";
        }

        public async static Task<IEnumerable<object>> GetNodeSuggestionWithTopAsync(string sample, int top, CancellationToken cancellationToken)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new { sample, top };

                // DeviceInfo is the name followed by "; value" for each present property with kind
                // code 11, 102 and 12, in that order, cut to 300 characters. For example, name PC1
                // with values X for code 11 and Y for code 12 gives "PC1; X; Y". The filter
                // searches the same joined text without the 300 cut, so a match can fall in a part
                // that DeviceInfo does not show.
                var query = @"
				    SELECT TOP (@top) N.intNodeId DeviceId, N.txtName DeviceName, 
	                    left(ISNULL(N.txtName,'')  
	                    + (CASE WHEN tblPropertyIn.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyIn.txtValue END)  
	                    + (CASE WHEN tblPropertyEv.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyEv.txtValue END)   
	                    + (CASE WHEN tblPropertySe.txtValue IS NULL THEN '' ELSE '; ' + tblPropertySe.txtValue END),300)  as DeviceInfo,
						N.lintIconId DeviceIconId,
						ISNULL(Left(N.txtPath, 1024), '') DevicePath
                    FROM tblNode N
                    LEFT JOIN (SELECT * FROM tblProperty WHERE lintKindId = (SELECT TOP 1 intKindId FROM tblKind WHERE intKindCode = 11)) tblPropertyIn  ON tblPropertyIn.lintNodeId=N.intNodeId 
                    LEFT JOIN (SELECT * FROM tblProperty WHERE lintKindId = (SELECT TOP 1 intKindId FROM tblKind WHERE intKindCode = 12)) tblPropertySe  ON tblPropertySe.lintNodeId=N.intNodeId 
                    LEFT JOIN (SELECT * FROM tblProperty WHERE lintKindId = (SELECT TOP 1 intKindId FROM tblKind WHERE intKindCode = 102)) tblPropertyEv  ON tblPropertyEv.lintNodeId=N.intNodeId 
                    WHERE
	                      (LOWER(ISNULL(N.txtName,'') 
		                    + (CASE WHEN tblPropertyIn.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyIn.txtValue END)
		                    + (CASE WHEN tblPropertyEv.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyEv.txtValue END)
		                    + (CASE WHEN tblPropertySe.txtValue IS NULL THEN '' ELSE '; ' + tblPropertySe.txtValue END)) LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')
                        ORDER BY  DevicePath, DeviceName";

                return await scope.Connection.QueryAsync(new CommandDefinition(query, param, scope.Transaction, cancellationToken: cancellationToken));
            }
        }
        public async static Task<IEnumerable<object>> GetAmUsersSuggestionWithTopAsync(string sample, int top, CancellationToken cancellationToken, bool useRights)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new { sample, top, personId = PersonPrincipal.CurrentPersonId };

                // The pivot turns property rows into one column per kind code: 5 becomes UserName,
                // 7 becomes Location, 74 becomes PersonalNumber. MAX picks one value when a node
                // has several, a stored NULL becomes an empty string, and a missing property gives
                // NULL. The left join keeps nodes that have no properties.
                var query = $@"select top(@top)
	n.intNodeId Id,
	n.txtName ObjectName,
    n.txtPath Path,
	p.[5] [UserName],
	p.[7] [Location],
	p.[74] [PersonalNumber]
from tblNode n
    {(useRights ? "join vPersonNodeRight_Read nr on nr.liNodeId = n.intNodeId and nr.liPersonId = @personId" : "")}
    left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([5],[7],[74])
	) p on p.lintNodeId=n.intNodeId
where n.lintClassId=7
	and n.IsActive = 1
	and (n.txtName like N'%'+@sample+N'%' collate Latin1_General_CI_AI
        or @sample is null or @sample='')
order by n.txtName";

                return await scope.Connection.QueryAsync(new CommandDefinition(query, param, scope.Transaction, cancellationToken: cancellationToken));
            }
        }
        /// <summary>
        /// Same projection as GetAmUsersSuggestionWithTopAsync for one id. It returns null when the
        /// node is missing, inactive or, with useRights, not readable; it does not filter on class.
        /// </summary>
        public async static Task<object> GetSpecificAmUserSuggestionAsync(int id, CancellationToken cancellationToken, bool useRights)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new { nodeId = id, personId = PersonPrincipal.CurrentPersonId };

                var query = $@"select
	n.intNodeId Id,
	n.txtName ObjectName,
    n.txtPath Path,
	p.[5] [UserName],
	p.[7] [Location],
	p.[74] [PersonalNumber]
from tblNode n
    {(useRights ? "join vPersonNodeRight_Read nr on nr.liNodeId=n.intNodeId and nr.liPersonId=@personId" : "")}
	left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([5],[7],[74])
	) p on p.lintNodeId=n.intNodeId
where n.intNodeId=@nodeId
	and n.IsActive = 1";

                return await scope.Connection.QueryFirstOrDefaultAsync(new CommandDefinition(query, param, scope.Transaction, cancellationToken: cancellationToken));
            }
        }

        /// <summary>
        /// Organization version of the user search: class 51, with kind code 8 pivoted into an
        /// Address column; otherwise it works the same way.
        /// </summary>
        public async static Task<IEnumerable<object>> GetAmOrganizationsSuggestionWithTopAsync(string sample, int top, CancellationToken cancellationToken, bool useRights)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new { sample, top, personId = PersonPrincipal.CurrentPersonId };

                var query = $@"select top(@top)
	n.intNodeId Id,
	n.txtName ObjectName,
    n.txtPath Path,
	p.[8] [Address]
from tblNode n
    {(useRights ? "join vPersonNodeRight_Read nr on nr.liNodeId = n.intNodeId and nr.liPersonId = @personId" : "")}
    left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([8])
	) p on p.lintNodeId=n.intNodeId
where n.lintClassId=51
	and n.IsActive = 1
	and (n.txtName like N'%'+@sample+N'%' collate Latin1_General_CI_AI
        or @sample is null or @sample='')
order by n.txtName";

                return await scope.Connection.QueryAsync(new CommandDefinition(query, param, scope.Transaction, cancellationToken: cancellationToken));
            }
        }
        /// <summary>
        /// Looks up one active class 51 node by id with its Address. It returns null when no row
        /// matches.
        /// </summary>
        public async static Task<object> GetSpecificAmOrganizationSuggestionAsync(int id, CancellationToken cancellationToken, bool useRights)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new { nodeId = id, personId = PersonPrincipal.CurrentPersonId };

                var query = $@"select
	n.intNodeId Id,
	n.txtName ObjectName,
    n.txtPath Path,
	p.[8] [Address]
from tblNode n
    {(useRights ? "join vPersonNodeRight_Read nr on nr.liNodeId = n.intNodeId and nr.liPersonId = @personId" : "")}
    left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([8])
	) p on p.lintNodeId=n.intNodeId
where n.lintClassId=51
	and n.IsActive = 1
	and n.intNodeId=@nodeId";

                return await scope.Connection.QueryFirstOrDefaultAsync(new CommandDefinition(query, param, scope.Transaction, cancellationToken: cancellationToken));
            }
        }

        public static IEnumerable<object> GetNodeSuggestionForMoving(string suggest, int dontShowThisIdAndParent, int requesterId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new
                {
                    sample = suggest,
                    personId = PersonPrincipal.CurrentPersonId,
                    noId = dontShowThisIdAndParent,
                    reqID = requesterId
                };

                // The name column is built the same way as DeviceInfo in
                // GetNodeSuggestionWithTopAsync, so callers see "name; extra; extra" in txtName
                // rather than the bare name.
                string getNodeQuerry = @"
                     SELECT TOP 50 N.intNodeId,
	                    LEFT(ISNULL(txtName,'')  
	                    + (CASE WHEN tblPropertyIn.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyIn.txtValue END)  
	                    + (CASE WHEN tblPropertyEv.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyEv.txtValue END)   
	                    + (CASE WHEN tblPropertySe.txtValue IS NULL THEN '' ELSE '; ' + tblPropertySe.txtValue END),300) AS txtName,
	                    ISNULL(Left(N.txtPath, 1024), '') txtPath
                    FROM vNodeClass N
                    LEFT JOIN (SELECT * FROM tblProperty WHERE lintKindId = (SELECT TOP 1 intKindId FROM tblKind WHERE intKindCode = 11)) tblPropertyIn  ON tblPropertyIn.lintNodeId=N.intNodeId 
                    LEFT JOIN (SELECT * FROM tblProperty WHERE lintKindId = (SELECT TOP 1 intKindId FROM tblKind WHERE intKindCode = 12)) tblPropertySe  ON tblPropertySe.lintNodeId=N.intNodeId 
                    LEFT JOIN (SELECT * FROM tblProperty WHERE lintKindId = (SELECT TOP 1 intKindId FROM tblKind WHERE intKindCode = 102)) tblPropertyEv  ON tblPropertyEv.lintNodeId=N.intNodeId 
                    WHERE N.IsActive = 1 AND N.intNodeId <> @noId
	                    AND (LOWER(ISNULL(N.txtName,'') 
		                    + (CASE WHEN tblPropertyIn.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyIn.txtValue END)
		                    + (CASE WHEN tblPropertyEv.txtValue IS NULL THEN '' ELSE '; ' + tblPropertyEv.txtValue END)
		                    + (CASE WHEN tblPropertySe.txtValue IS NULL THEN '' ELSE '; ' + tblPropertySe.txtValue END)) LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')
	                    AND NOT EXISTS (SELECT lintParentId FROM tblNode WHERE intNodeId = @noId and N.intNodeId = lintParentId)
	                    AND NOT EXISTS (SELECT lintParentNodeId FROM tblNodeParent WHERE lintParentNodeId = @noId and N.intNodeId = lintNodeId)
                    ORDER BY N.txtName";

                // The explicit buffered argument (true) makes sure all rows are read before the
                // connection scope is disposed at the end of the using block.
                return scope.Connection.Query(getNodeQuerry, param, scope.Transaction, true);
            }
        }
        /// <summary>
        /// Returns intNodeId, txtName and a non-null txtPath for one node from vNodeClass, or null
        /// when it does not exist.
        /// </summary>
        public static object GetSpecificNodeSuggestionForMoving(int id)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new
                {
                    nodeId = id
                };
                string getNodeQuerry =
                    "\r\n                SELECT intNodeId, txtName, ISNULL(txtPath, '') AS txtPath\r\n                FROM vNodeClass WHERE intNodeId = @nodeId";

                return scope.Connection.Query(getNodeQuerry, param, scope.Transaction).FirstOrDefault();
            }
        }
        /// <summary>
        /// Returns one suggestion row for a node id, with the class name put in front of the name
        /// in DeviceInfo. For id 0 it can return a synthetic tree-root row instead.
        /// </summary>
        public async static Task<object> GetSpecificNodeSuggestionAsync(int id, bool loadCores, CancellationToken cancellationToken)
        {
            // Despite its name, this flag is also true for everyone when node rights are off; it
            // only decides whether the tree-root row may be returned.
            bool isAMAdmin = PersonPrincipal.Current.LocalIdentity.Details.HaveGlobalRoles(Database.tPerson.GlobalRoles.AssetAdministrators) || !tPerson.UsingNodeRights();
            
            using (var scope = ConnectionScope.Get())
            {
                var param = new { nodeId = id, treeRoot = Localization.TreeRoot, useTreeRootObject = isAMAdmin };
                // Both UNION branches add a Cores column when loadCores is set, keeping the column
                // counts equal. The root row appears only when @nodeId is 0 and @useTreeRootObject
                // is 1; its icon is looked up by uid 195 and it has an empty path.
                string getNodeQuerry =
                    $@"
                SELECT 0 as DeviceId, N'<' + @treeRoot + N'>' as DeviceName, N'<' + @treeRoot + N'>' as DeviceInfo, '' as DevicePath, (SELECT intIconId FROM tblIcon WHERE tblIcon.[uid] = 195) as DeviceIconId    {(loadCores ? ", null as Cores" : "")}
                WHERE 0 = @nodeId and @useTreeRootObject = 1
                UNION
                SELECT intNodeId as DeviceId, txtName as DeviceName, txtClass + ': ' + ISNULL(txtName,'') as DeviceInfo, ISNULL(txtPath, '') as DevicePath, lintIconId as DeviceIconId {(loadCores ? ", PK.txtValue as Cores" : "")}
                FROM vNodeClass NC
                {(loadCores ? "left join vPropertyKind PK on PK.lintNodeId = @nodeId and intKindCode = 156" : "")}
                WHERE intNodeId = @nodeId";

                var res = await scope.Connection.QueryFirstOrDefaultAsync(new CommandDefinition(getNodeQuerry, param, scope.Transaction, cancellationToken: cancellationToken));

                return res;
            }
        }

        public static IEnumerable<string> GetNodesNames(IEnumerable<int> ids)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new
                {
                    ids = ids
                };

                string querry = @"
select txtName
from tblNode
where intNodeId in @ids";

                return scope.Connection.Query<string>(querry, param, scope.Transaction);
            }
        }

        /// <summary>
        /// Returns every active class 7 node whose name contains the sample, with no row limit and
        /// no ordering; the path is cut to 1024 characters.
        /// </summary>
        public static IEnumerable<object> GetNodeUserSuggestion(string suggest)
        {
            using (var scope = ConnectionScope.Get())
            {
                var param = new { sample = suggest };

                string getNodeQuerry = @"
                        select txtName, intNodeId, isnull(Left(txtPath,1024), '') txtPath from tblNode
                        where lintClassId = 7 and IsActive = 1
                            and (txtName LIKE N'%' + @sample + N'%' COLLATE Latin1_General_CI_AI OR @sample IS NULL OR @sample = '')";

                return scope.Connection.Query(getNodeQuerry, param, scope.Transaction);
            }
        }

        /// <summary>
        /// Builds "path/name", or just the name when the path is null or empty. For example, path
        /// Root/Site and name PC1 give "Root/Site/PC1". It returns an empty string for a null id
        /// and null when no node has that id.
        /// </summary>
        public static string GetNodeFullName(int? nodeId)
        {
            if (!nodeId.HasValue)
            {
                return "";
            }

            using (var scope = ConnectionScope.Get())
            {
                var param = new { nodeId = nodeId };

                var querry = @"
select top 1 (case when len(isnull(txtPath, '')) = 0 then '' else txtPath + '/' end) + txtName
from tblNode
where intNodeId = @nodeId";

                return scope.Connection.Query<string>(querry, param, scope.Transaction).SingleOrDefault();
            }
        }

        /// <summary>
        /// Creates a new ObjectService on every call and passes its arguments straight through; no
        /// query runs in this class.
        /// </summary>
        public static SuggestNodeModel GetObjectSuggestModel(int? objectId, bool showHealth = false)
        {
            IObjectService objectService = new ObjectService();
            return objectService.GetObjectSuggestModel(objectId, showHealth);
        }
    }
}
