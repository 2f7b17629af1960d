/*
 * Supplies the SQL reads behind printed transfer reports and their XML data. Template lists,
 * folder rights, numbering sequences and confirmation types are plain queries. Four person and
 * organization lookups work out who hands an object over and who receives it, mostly from the
 * object's parent node and its newest history entry with flags 768. Two methods return XML
 * documents for report data. Each method opens its own ConnectionScope and passes the scope's
 * transaction to Dapper, and comma-separated id strings go through ToIdList before they are placed
 * into SQL text.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.AM.Objects;
using Mimerex.ServiceDesk.ServiceDeskWebApp.ViewModels;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Xml;
using Kinds = Mimerex.API.Common.Model.Database.tblKind.KindCode;
using ClassKinds = Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database.Class.ClassCode;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Repository.AM.Implementation
{
    public class PrintReportTemplatesRepository : IPrintReportTemplatesRepository
    {
        public IEnumerable<PrintReportTemplateInfo> GetPrintReportTemplateList()
        {
            // A template with several .rep or .htm documents appears once per combination. When a
            // .rep document exists, RepFile holds its text and HtmFile is ''; otherwise RepFile is
            // '' and HtmFile holds the .htm or .html text, or null when there is none. Content
            // starting with the 0xFFFE marker is converted as nvarchar with its first character
            // dropped; any other content is converted as varchar.
            string command = @"
select
	pt.id,
	pt.[Name],
	case
		when rd.PrintReportTemplateId is null then ''
		when convert(varchar(6), rd.oDocument, 1) = '0xFFFE' then substring(convert(nvarchar(max), rd.oDocument), 2, len(rd.oDocument))
		else convert(varchar(max), rd.oDocument)
	end as RepFile,
	case
		when rd.PrintReportTemplateId is not null then ''
		when convert(varchar(6), hd.oDocument, 1) = '0xFFFE' then substring(convert(nvarchar(max), hd.oDocument), 2, len(hd.oDocument))
		else convert(varchar(max), hd.oDocument)
	end as HtmFile
from PrintReportTemplate pt
	left join tDocument rd on rd.PrintReportTemplateId = pt.id and right(rd.sDocument, 4) = '.rep'
	left join tDocument hd on hd.PrintReportTemplateId = pt.id and (right(hd.sDocument, 4) = '.htm' or right(hd.sDocument, 5) = '.html')
";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<PrintReportTemplateInfo>(command, transaction: scope.Transaction);
            }
        }

        public IEnumerable<Models.Database.DocumentFolder> GetDocumentFolderListForPerson(int personId, DocumentsViewModel.DocumentFolders documentFolders)
        {
            var filter = string.Empty;
            // All adds no condition and Objects keeps only folders with Objects = 1; any other
            // enum value throws ArgumentException before the database is touched.
            switch (documentFolders)
            {
                case DocumentsViewModel.DocumentFolders.All:
                    filter = string.Empty;
                    break;
                case DocumentsViewModel.DocumentFolders.Objects:
                    filter = "and df.Objects = 1";
                    break;
                default:
                    throw new System.ArgumentException($"Unknown type of document folder: {documentFolders}");
            }
            // A folder is returned when a right row grants CanModify to the person directly or to
            // one of the person's roles; distinct removes the duplicates that arise when both
            // paths, or several roles, match.
            var command = $@"select distinct df.*
from DocumentFolderRight dfr
	left join tRolePerson rp on rp.liRolePersonRoleId = dfr.RoleId
	left join DocumentFolder df on df.id = dfr.DocumentFolderId
where (dfr.PersonId = @personId or rp.liRolePersonPersonId = @personId) 
	and dfr.CanModify = 1
    {filter}";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<Models.Database.DocumentFolder>(command, param: new { personId }, transaction: scope.Transaction);
            }
        }

        public IEnumerable<SequenceInfo> GetEnabledSequenceInfoList()
        {
            // Returns enabled sequences that are id 3 or of type 3, with the name set to null for
            // id 3. Hint masks the next number with one # per character: prefix 'A-', NextNumber
            // 1234 and no suffix give 'A-####'.
            string command = @"select
	intIdSeqId id,
	case when intIdSeqId=3 then null else sName end [Name],
	isnull(txtPrefix,'')+replicate('#',len(NextNumber))+isnull(txtSuffix,'') Hint
from tblIdSeq
where bUse=1
	and (intIdSeqId=3 or IdSeqTypeId=3)";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<SequenceInfo>(command, transaction: scope.Transaction);
            }
        }

        public IEnumerable<TransferConfirmType> GetTransferConfirmTypeList(string transferConfirmTypeIds)
        {
            // The ids pass through ToIdList, so only integers reach the in list: '1, 2,x' becomes
            // '1,2'.
            string command = @"select id,Name from TransferConfirmType where id in ("+ ToIdList(transferConfirmTypeIds) + ")";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.Query<TransferConfirmType>(command, transaction: scope.Transaction);
            }
        }

        public PrintTemplateTransferObject GetHandingOverPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId)
        {
            // The newest tblHistory row for the object with intFlags 768 whose lintOpNodeId
            // differs from the object's current parent user supplies lintOp2NodeId. If that node
            // is a user it becomes ObjectId; otherwise the logged-on person's node is used. The
            // pivot turns the name, department and personal-number properties into one column per
            // kind code, joined on that ObjectId. Rows exist only when tPerson holds personId, and
            // QueryFirst throws when there are none.
            string command = $@"select top 1
	case when prevu.intNodeId is null then @personNodeId else prevu.intNodeId end ObjectId,
	p.[{(int)Kinds.SecondName}] [Name],
	p.[{(int)Kinds.Department}] [Location],
	p.[{(int)Kinds.AssetUserPersonalNum}] [PersonalNumber]
from tPerson logp
	left join tblNodeParent np on np.lintNodeId=@nodeId
	left join tblNode curru on curru.intNodeId=np.lintParentNodeId and curru.lintClassId={(int)ClassKinds.clcUser}
	left join tblHistory h on h.lintNodeId=@nodeId and h.intFlags=768 and h.lintOpNodeId!=isnull(curru.intNodeId,0)
	left join tblNode prevu on prevu.intNodeId=h.lintOp2NodeId and prevu.lintClassId={(int)ClassKinds.clcUser}
	left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([{(int)Kinds.SecondName}],[{(int)Kinds.Department}],[{(int)Kinds.AssetUserPersonalNum}])
	) p on p.lintNodeId=case when prevu.intNodeId is null then @personNodeId else prevu.intNodeId end
where logp.iPersonId=@personId
order by h.dteDateTime desc";
            using (var scope = ConnectionScope.Get())
            {
                // A null loggedOnPersonNodeId combined with no previous user leaves ObjectId and
                // the pivoted columns null.
                return scope.Connection.QueryFirst<PrintTemplateTransferObject>(command, new
                {
                    nodeId = objectNodeId,
                    personId = loggedOnPersonId,
                    personNodeId = loggedOnPersonNodeId
                }, transaction: scope.Transaction);
            }
        }

        public PrintTemplateTransferObject GetRecipientPerson(int loggedOnPersonId, int? loggedOnPersonNodeId, int objectNodeId)
        {
            // ObjectId is chosen in this order: the node stored in the object's property with kind
            // code 145, then the user that is the object's current parent, then the logged-on
            // person's node. The same case expression is repeated in the pivot join, so the two
            // must be kept in step. There is no top 1, so several matching properties or parents
            // give several rows, and QueryFirst takes the first.
            string command = $@"select
	case 
		when pr.intPropertyId is not null and pr.NodeIdValue is not null then pr.NodeIdValue
		when cu.UserNodeId is not null then cu.UserNodeId
		else @personNodeId
	end ObjectId,
	p.[{(int)Kinds.SecondName}] [Name],
	p.[{(int) Kinds.Department}] [Location],
	p.[{(int)Kinds.AssetUserPersonalNum}] [PersonalNumber]
from tPerson logp
	left join (
		select
			p.lintNodeId,
			p.intPropertyId,
			p.NodeIdValue
		from tblProperty p 
			join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
	) pr on pr.lintNodeId=@nodeId
	left join (
		select
			np.lintNodeId,
			curru.intNodeId UserNodeId
		from tblNodeParent np 
			join tblNode curru on curru.intNodeId=np.lintParentNodeId and curru.lintClassId={(int)ClassKinds.clcUser}
	) cu on cu.lintNodeId=@nodeId
	left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([{(int)Kinds.SecondName}],[{(int)Kinds.Department}],[{(int)Kinds.AssetUserPersonalNum}])
	) p on p.lintNodeId=case 
		when pr.intPropertyId is not null and pr.NodeIdValue is not null then pr.NodeIdValue
		when cu.UserNodeId is not null then cu.UserNodeId
		else @personNodeId
	end
where logp.iPersonId=@personId";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirst<PrintTemplateTransferObject>(command, new
                {
                    nodeId = objectNodeId,
                    personId = loggedOnPersonId,
                    personNodeId = loggedOnPersonNodeId
                }, transaction: scope.Transaction);
            }
        }

        public PrintTemplateTransferObject GetOriginalPerson(int objectNodeId)
        {
            // Reads the object itself from vAssetUser together with its department property;
            // QueryFirstOrDefault returns null when the node is not in that view.
            string command = $@"
                SELECT 
                    au.[intNodeId] [ObjectId],
                    au.[User] [Name],
                    k.[txtValue] [Location],
                    au.[PersonalNum] [PersonalNumber]
                FROM 
                    vAssetUser au
                    LEFT JOIN vPropertyKind k on k.lintNodeId = au.intNodeId and k.intKindCode = {(int)Kinds.Department}
                WHERE
                    au.intNodeId = @nodeId
                ";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<PrintTemplateTransferObject>(command, new
                {
                    nodeId = objectNodeId
                }, transaction: scope.Transaction);
            }
        }

        public PrintTemplateTransferObject GetHandingOverOrganization(int objectNodeId)
        {
            // The previous organization is found the same way as the previous user in
            // GetHandingOverPerson, but through the parent of the history row's lintOpNodeId
            // rather than through lintOp2NodeId. QueryFirst throws when the object has no
            // tblNodeParent row, and when no history matches, all columns are null.
            string command = $@"select top 1
	prevorg.intNodeId [ObjectId],
	prevorg.txtName [Name],
	--replace(p.[{(int) Kinds.Location}],';','<br />') [Location]
    p.[{(int) Kinds.AbstractOrganizationLocation}] [Location]
from tblNodeParent np
	left join tblNode currorg on currorg.intNodeId=np.lintParentNodeId and currorg.lintClassId={(int)ClassKinds.clcOrganization}
	left join tblHistory h on h.lintNodeId=@nodeId and h.intFlags=768 and h.lintOpNodeId!=isnull(currorg.intNodeId,0)
	left join tblNodeParent np2 on np2.lintNodeId=h.lintOpNodeId
	left join tblNode prevorg on prevorg.intNodeId=np2.lintParentNodeId and prevorg.lintClassId={(int)ClassKinds.clcOrganization}
	left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([{(int)Kinds.AbstractOrganizationLocation}])
	) p on p.lintNodeId=prevorg.intNodeId
where np.lintNodeId=@nodeId
order by h.dteDateTime desc";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirst<PrintTemplateTransferObject>(command, new
                {
                    nodeId = objectNodeId
                }, transaction: scope.Transaction);
            }
        }

        public PrintTemplateTransferObject GetRecipientOrganization(int objectNodeId)
        {
            // Returns the object's current parent when it is an organization; otherwise the
            // columns are null. QueryFirstOrDefault gives null when the object has no parent row
            // at all.
            string command = $@"select top 1
	currorg.intNodeId [ObjectId],
	currorg.txtName [Name],
	--replace(p.[{(int)Kinds.Location}],';','<br />') [Location]
	p.[{(int) Kinds.AbstractOrganizationLocation}] [Location]
from tblNodeParent np
	left join tblNode currorg on currorg.intNodeId=np.lintParentNodeId and currorg.lintClassId={(int)ClassKinds.clcOrganization}
	left join (
			select p.lintNodeId, k.intKindCode, isnull(p.txtValue, '') txtValue
			from tblProperty p
				join tblKind k on k.intKindId=p.lintKindId
		) pb pivot (
			max(txtValue)
			for intKindCode in ([{(int)Kinds.AbstractOrganizationLocation}])
	) p on p.lintNodeId=currorg.intNodeId
where np.lintNodeId=@nodeId";
            using (var scope = ConnectionScope.Get())
            {
                return scope.Connection.QueryFirstOrDefault<PrintTemplateTransferObject>(command, new
                {
                    nodeId = objectNodeId
                }, transaction: scope.Transaction);
            }
        }

        public XmlDocument GetXmlNodeTreeData(string nodeIds, int flags, string rootNode)
        {
            // flags is a bit mask using the values declared at the top of the query. Each set bit
            // adds one section, and the property, info, notice and history bits are passed on to
            // the nested functions. For example, flags 0x14 sets children and ownProp, which gives
            // proplist with own properties and nodelist with children, while noticelist and
            // historylist stay null. swlist is always included.
            string query = @"
--mapa stejna jako v sharp kodu
declare 
	@notice int			= 0x01,
    @history int		= 0x02,
    @ownProp int		= 0x04,
    @inheritedProp int	= 0x08,
    @children int		= 0x10,
    @ownInfo int		= 0x20,
    @inheritedInfo int	= 0x40,
    @specialInfo int	= 0x80,
    @objectNameInfo int	= 0x100,
    @responsibility int	= 0x200

select
	n.txtName [name],
	n.txtPath [path],
	i.txtDesc [icon],
	n.lintClassId [classid],
	c.bComputer [computer],
	n.IsHidden [hidden],
	n.intState [state],
	n.bolAutoUpdate [autoupdate],
	n.bolIgnoreDifferences [ignoredifferences],
	d.txtText [class],
	case when @flags&@ownProp=@ownProp or @flags&@inheritedProp=@inheritedProp then
		Internal.fnXmlPropList(n.intNodeId,
			case when @flags&@ownProp=@ownProp then 1 else 0 end,
			case when @flags&@inheritedProp=@inheritedProp then 1 else 0 end,
			case when @flags&@inheritedInfo=@inheritedInfo then 1 else 0 end,
			case when @flags&@ownInfo=@ownInfo then 1 else 0 end,
			case when @flags&@specialInfo=@specialInfo then 1 else 0 end)
		else null end [proplist],
	case when @flags&@responsibility=@responsibility then 
		Internal.fnXmlResponsibleList(n.intNodeId,
			case when @flags&@ownProp=@ownProp then 1 else 0 end,
			case when @flags&@inheritedProp=@inheritedProp then 1 else 0 end,
			case when @flags&@inheritedInfo=@inheritedInfo then 1 else 0 end,
			case when @flags&@ownInfo=@ownInfo then 1 else 0 end,
			case when @flags&@specialInfo=@specialInfo then 1 else 0 end,
			case when @flags&@notice=@notice then 1 else 0 end,
			case when @flags&@history=@history then 1 else 0 end) else null end [responsiblefor],
	case when @flags&@notice=@notice then Internal.fnXmlNoticeList(n.intNodeId) else null end [noticelist],
	case when @flags&@history=@history then Internal.fnXmlHistoryList(n.intNodeId) else null end [historylist],
	Internal.fnXmlSwList(n.intNodeId) [swlist],
	case when @flags&@children=@children then Internal.fnXmlNodeList(n.intNodeId,
		case when @flags&@ownProp=@ownProp then 1 else 0 end,
			case when @flags&@inheritedProp=@inheritedProp then 1 else 0 end,
			case when @flags&@inheritedInfo=@inheritedInfo then 1 else 0 end,
			case when @flags&@ownInfo=@ownInfo then 1 else 0 end,
			case when @flags&@specialInfo=@specialInfo then 1 else 0 end,
			case when @flags&@notice=@notice then 1 else 0 end,
			case when @flags&@history=@history then 1 else 0 end) else null end [nodelist]
from tblNode n
	join tblClass c on c.intClassId=n.lintClassId
	join tblDict d on d.lintClassId=n.lintClassId
	left join tblIcon i on i.intIconId=n.lintIconId
where n.intNodeId in ({0})
for xml path('node'), type{1}";
            // The query goes through string.Format, so any literal brace added to the SQL must be
            // doubled. {0} receives the cleaned id list, and rootNode is appended verbatim after
            // type, so it must be empty or a valid continuation of the FOR XML clause.
            string command = string.Format(query, ToIdList(nodeIds), rootNode);
            using (var scope = ConnectionScope.Get())
            {
                var result = scope.Connection.QueryFirst<string>(command, new
                {
                    flags
                }, transaction: scope.Transaction);
                XmlDocument doc = new XmlDocument();
                // LoadXml needs a single root element. When several ids match, the rows come out
                // as sibling node elements, so rootNode must supply a root in that case; a
                // malformed result throws XmlException.
                doc.LoadXml(result);
                return doc;
            }
        }

        public XmlDocument GetXmlNonDbUserData(string name, string personalNumber, string location)
        {
            // Builds one node element for a user with no database record, using class 7 and three
            // own properties whose values come from the parameters. Each property row appears only
            // if its kind code exists in tblKind, so a missing kind silently drops that property.
            string command = $@"with props as
(
	select
		@name [value],
		k.txtName [kind],
		k.intKindCode [kindcode],
		1 [own]
	from tblKind k
	where k.intKindCode={(int)Kinds.AssetUserSecondName}
	union all
	select
		@personalNumber,
		k.txtName [kind],
		k.intKindCode [kindcode],
		1 [own]
	from tblKind k
	where k.intKindCode={(int)Kinds.AssetUserPersonalNum}
	union all
	select
		@location,
		k.txtName [kind],
		k.intKindCode [kindcode],
		1 [own]
	from tblKind k
	where k.intKindCode={(int)Kinds.AssetUserDepartament}
)
select
	@name [name],
	'' [path],
	'' [icon],
	c.intClassId [classid],
	0 [computer],
	0 [hidden],
	0 [state],
	0 [autoupdate],
	0 [ignoredifferences],
	c.txtClass [class],
	(select * from props for xml path('prop'), type ) [proplist]
from vClass c
where c.intClassId=7
for xml path('node')";
            using (var scope = ConnectionScope.Get())
            {
                // All three values are sent as parameters rather than placed into the SQL text.
                // FOR XML PATH leaves out null columns, so a null value produces a prop without a
                // value element.
                var result = scope.Connection.QueryFirst<string>(command, new
                {
                    name,
                    personalNumber,
                    location
                }, transaction: scope.Transaction);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(result);
                return doc;
            }
        }

        /// <summary>
        /// Splits on commas, trims each part and keeps only the parts that parse as int, in their
        /// original order and with duplicates kept: null gives '', and ' 5, x,7 ,,' gives '5,7'.
        /// </summary>
        private static string ToIdList(string ids)
        {
            var result = new List<int>();
            foreach (var part in (ids ?? string.Empty).Split(','))
            {
                int id;
                if (int.TryParse(part.Trim(), out id))
                {
                    result.Add(id);
                }
            }
            return string.Join(",", result);
        }
    }
}
