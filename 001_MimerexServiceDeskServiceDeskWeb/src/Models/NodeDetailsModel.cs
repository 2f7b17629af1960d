/*
 * View models for a node's detail pages, each loading its data from the database with Dapper
 * through a short-lived ConnectionScope. NodeDetailsModel holds the node and works out whether the
 * software tab appears and which computer node it refers to. The derived models and the wrappers
 * (properties, software, child tiles) take either a node id or an existing NodeDetailsModel. Most
 * data is loaded inside property getters, so every read of such a property runs its query again.
 * Access is filtered through the current PersonPrincipal: role rights on property kinds, read
 * rights on child nodes, and the software-manager check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD.Implementation;
using Dapper;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.SD;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Service.AM.Implementation;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class NodeDetailsModel
    {
        public Node Node { get; set; }

		/// <summary>
		/// zobrazit zalozku s nainstalovanym sw
		/// </summary>
		[Ignore]
		public bool ShowSoftwareTab
        {
			// The tab needs three things: a class id, a class that is a computer or the Device
			// class, and a current user who is software manager of ComputerNodeId. A missing class
			// row or a null bComputer counts as not a computer.
			get
            {
				bool isComputer;
				var lintClassId = Node.lintClassId;
                if (!lintClassId.HasValue)
					return false;
				using (var scope = ConnectionScope.Get())
				{
					isComputer = scope.Connection.Query<bool?>(@"
                    SELECT TOP 1 bComputer FROM tblClass WHERE intClassId = @lintClassId
                    ", new { Node.lintClassId }, scope.Transaction).SingleOrDefault() ?? false;
				}
				
				if (!isComputer && Node.lintClassId != (int)SdClassId.Device)
					return false;

				if (!PersonPrincipal.Current.LocalIdentity.IsComputerSwManager(ComputerNodeId))
					return false;

				return true;
			}
        }

        /// <summary>
        /// id nodu pocitace, vetsinou by se nemelo lisit od id noduz navigujeme, ale napr u device node (smartphony) se jedna o computer dany device-node
        /// </summary>
        [Ignore]
        public int ComputerNodeId
        {
            // Each read for a Device node runs GetComputerNodeId again, so callers that need the
            // id more than once pay for more than one query.
            get
            {
                if(Node.lintClassId == (int)SdClassId.Device)
                     return GetComputerNodeId(Node.intNodeId);//computer device

                return Node.intNodeId;
            }
        }

        /// <summary>
        /// Finds a node of a computer class whose tblNodeParent parent is nodeId. It takes the
        /// first such row and returns 0 when there is none.
        /// </summary>
        private int GetComputerNodeId(int nodeId)
        {
            using (var scope = ConnectionScope.Get())
            {
                var id = scope.Connection.Query<int?>(@"
                SELECT TOP 1 c.intNodeId from tblNodeParent np 
                    join vNodeClass c on c.intNodeId=np.lintNodeId where c.bComputer=1 and np.lintParentNodeId=@nodeId
                ", new { nodeId }, scope.Transaction).SingleOrDefault();

                return id ?? 0;
            }
        }
    }

	public class MyAssetNodeDetailsModel : NodeDetailsModel
	{
		/// <summary>
		/// Services are created per instance by field initializers, so the parameterless
		/// constructor also creates them but leaves Node and SectionList null.
		/// </summary>
		ISectionService sectionService = new SectionService();
		IObjectService objectService = new ObjectService();
		public IEnumerable<tHdSection> SectionList { get; set; }
		public MyAssetNodeDetailsModel() { }
		public MyAssetNodeDetailsModel(int id)
		{
			Node = objectService.GetById(id);
			SectionList = FillSectionList();
		}

		/// <summary>
		/// Sections are loaded for the node's class and the current person's locale only when SD is
		/// activated and the user is not a tree-only user. Otherwise the result is an empty list
		/// rather than null, so views can enumerate it directly.
		/// </summary>
		private IEnumerable<tHdSection> FillSectionList()
		{
			IEnumerable<tHdSection> result;

			if (ActivationHelper.IsSdActivated && !PersonPrincipal.Current.IsOnlyTreeUser)
			{
				result = sectionService.GetSectionsForObjectClass(Node.lintClassId, PersonPrincipal.CurrentPersonId, PersonPrincipal.CurrentPerson.LocaleId());
			}
			else
				result = new List<tHdSection>();

			return result;
		}
	}

	public class ObjectDetailsModel : NodeDetailsModel
	{
		IObjectService objectService = new ObjectService();
		public ObjectDetailsModel() { }
		public ObjectDetailsModel(int id)
        {
			Node = objectService.GetById(id);
		}

		/// <summary>
		/// Plain carrier for a navigation entry: node id, its name, and whether the user may read
		/// it.
		/// </summary>
		public class ObjectNavigation
		{
			public int NodeId { get; set; }
			public string NodeName { get; set; }
			public bool RightToRead { get; set; }
			public ObjectNavigation() { }
			public ObjectNavigation(int nodeId, string nodeName, bool haveReadRight)
			{
				NodeId = nodeId;
				NodeName = nodeName;
				RightToRead = haveReadRight;
			}
		}
	}

	public class NodePropertiesModel
	{
		public NodeDetailsModel Node { get; set; }

		public IEnumerable<NodeProperty> NodeProperties
		{
			get
			{
				// Dapper's default buffered query has read all rows before the scope is disposed,
				// so the returned sequence stays usable afterwards.
				using (var scope = ConnectionScope.Get())
				{
					// For users who are not AM admins, the join keeps only property kinds that are
					// granted to one of the person's roles for either all classes (null ClassId)
					// or the node's class. The group by makes a kind granted through several roles
					// join only once.
					var personRuntimeDefinition = !PersonPrincipal.CurrentPerson.IsAMAdmin() ? @"join (
		select
			kr.KindId,
			kr.ClassId
		from KindRight kr 
			join tRolePerson rp on rp.liRolePersonRoleId=kr.RoleId and rp.liRolePersonPersonId=@personId
		group by kr.KindId,kr.ClassId
	) kr on kr.KindId=TK.intKindId and (kr.ClassId is null or kr.ClassId=n.lintClassId)" : "";

					// Column aliases match NodeProperty member names for Dapper mapping. The outer
					// ORDER BY puts rows with an order first, by iOrder, then rows without one,
					// each group sorted by name. Example: (2,"B"), (null,"A"), (1,"C") sort as C,
					// B, A.
					var sql = $@"
SELECT * FROM (
    SELECT DISTINCT
        TP.intPropertyId propertyId, 
        TP.lintNodeId nodeId, 
        TK.LocalizedName name, 
        TP.txtValue value, 
        TP.NodeIdValue,
        PK.bDetected detected, 
        PK.bFromAD fromAd, 
        PK.bCanModify canModify, 
        TP.lintParentNodeId parentNodeId, 
        TK.bSelectOnly selectOnly,
        TK.intOrder iOrder,
        TP.bolInheritable Inheritable
    FROM vPropertyKindInherited AS TP
	    INNER JOIN vKindLoc AS TK ON TK.intKindId=TP.lintKindId and KindLocaleId = @localeId
	    LEFT JOIN vPropertyKind AS PK ON TP.intPropertyId = PK.intPropertyId
	    join tblNode n on n.intNodeId=TP.lintNodeId 
        {personRuntimeDefinition}
    WHERE TP.lintNodeId=@nodeId) DIS
ORDER BY CASE WHEN DIS.iOrder IS NULL THEN 1 ELSE 0 END, DIS.iOrder, DIS.name";

					return scope.Connection.Query<NodeProperty>(sql, new { nodeId = Node.Node.intNodeId, personId = PersonPrincipal.CurrentPersonId, localeId = PersonPrincipal.CurrentPerson.LocaleId() }, scope.Transaction);
				}
			}
		}

		public NodePropertiesModel(NodeDetailsModel model)
        {
			Node = model;
        }
	}

	/// <summary>
	/// One property row of a node, filled by the query in NodePropertiesModel.
	/// </summary>
	public class NodeProperty
	{
		public int PropertyId { get; set; }
		public int NodeId { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }
		/// <summary>
		/// vaue je nactene z nodu, ktera je uvedena ve value a je pouzita pri properte typu selection
		/// </summary>
		public int? NodeIdValue { get; set; }
		/// <summary>
		/// priznak zda bylo detekovano systemem
		/// </summary>
		public bool Detected { get; set; }
		/// <summary>
		/// priznak zda bylo synchronizovano s AD
		/// </summary>
		public bool FromAD { get; set; }
		/// <summary>
		/// zda je povoleno editovat
		/// </summary>
		public bool CanModify { get; set; }
		public int? ParentNodeId { get; set; }
		public int? iOrder { get; set; }
		/// <summary>
		/// id kindu
		/// </summary>
		public int KindId { get; set; }
		public bool SelectOnly { get; set; }
		public int? NameOrder { get; set; }

		public bool Inheritable { get; set; } = false;

		public override string ToString()
		{
			// A null Value renders as an empty string, so views can print it without a null check.
			return Value == null ? string.Empty : Value;
		}

		/// <summary>
		/// nacteni kindu
		/// </summary>
		public Kind GetKind()
		{
			// Looks up the kind through the property's lintKindId using PropertyId. It yields null
			// when the property id matches no row.
			using (var scope = ConnectionScope.Get())
			{
				return scope.Connection.Query<Kind>("SELECT * FROM tblKind WHERE intKindId IN (SELECT lintKindId FROM tblProperty WHERE intPropertyId = @id)", new { id = PropertyId }, scope.Transaction).FirstOrDefault();
			}
		}

		private class AutoMapperProfile : AutoMapper.Profile
		{
			public AutoMapperProfile()
			{
				// Maps members with matching names onto the edit view model.
				CreateMap<NodeProperty, ViewModels.EditPropertyValueViewModel>();
			}
		}
	}

	public class NodeEditProperty
	{
		/// <summary>
		/// Packs the arguments into an API property model, with sample passed as SampleString, and
		/// returns whatever the API offers as possible values.
		/// </summary>
		public static IEnumerable<object> SuggestProperty(string sample, int nodeId, int propertyId, int? valueKindId, bool globalScope, int kindId)
		{
			return API.AM.ObjectProperty.GetPosibleValues(new API.AM.Model.Property { PropertyId = propertyId, ObjectId = nodeId, KindId = kindId, ValueKindId = valueKindId, HasGlobalScope = globalScope, SampleString = sample });
		}
	}

	/// <summary>
	/// Query-string model carrying the same values that SuggestProperty takes, on top of the base
	/// suggest query fields.
	/// </summary>
	public class NodeEditPropertySuggestQuery : SuggestQueryModel
	{
		public int? ValueKindId { get; set; }

		public int NodeId { get; set; }

		public int PropertyId { get; set; }

		public bool GlobalScope { get; set; }

		public int KindId { get; set; }
	}

	public class NodeTilesListItem
	{
		public int NodeId { get; set; }
		public string NodeName { get; set; }
		public string ClassName { get; set; }
		public int? IconId { get; set; }
		public bool UseRights { get; set; }
		public string TileColorHexaString { get; set; }
        public bool IsUser { get; set; }

		//pridano zkraceni nazvu
		[Ignore]
		public string NodeNameShortened
        {
			// Names longer than 15 characters are cut to their first 15 plus "...". A 20-character
			// name becomes 18 characters, and a name of exactly 15 stays as it is. NodeName must
			// not be null.
			get
            {
				return NodeName.Length > 15 ? NodeName.Substring(0, 15) + "..." : NodeName; 
            }
        }
		[Ignore]
		public string ClassNameShortened
        {
			// Same 15-character rule as NodeNameShortened, applied to ClassName, which must not be
			// null.
			get
            {
				return ClassName.Length > 15 ? ClassName.Substring(0, 15) + "..." : ClassName;
            }
        }


		/// <summary>
		/// classId is used only to set IsUser. The tile colour comes from the system accent colour
		/// without its leading hash.
		/// </summary>
		public NodeTilesListItem(int nodeId, string nodeName, string className, int classId, int? iconId, bool useRights = true)
        {
			this.NodeId = nodeId;
			this.NodeName = nodeName;
			this.ClassName = className;
			this.IconId = iconId;
			this.IsUser = classId == (int)SdClassId.User;
			this.TileColorHexaString = Global.StringLib.GetColorWihtoutHashtag(Infrastructure.Sass.CustomSassImport.MimerexSystemAccentColor);
			UseRights = useRights;
        }
	}

	public class NodeTilesList
	{
		public int ParentNodeId { get; set; }
        public bool CheckRights { get; set; }
        public bool OnlyResponsibleAsset { get; set; }

		public List<NodeTilesListItem> ChildNodeTiles { get; set; }

		/// <summary>
		/// Flags are assigned before GetChildObjects because they decide which joins and WHERE
		/// clause the SQL gets.
		/// </summary>
		public NodeTilesList(int parentNodeId, bool checkRights, bool responsibleAsset = false)
        {
			this.ParentNodeId = parentNodeId;
			this.OnlyResponsibleAsset = responsibleAsset;
            this.CheckRights = checkRights;
			this.ChildNodeTiles = GetChildObjects();
        }

		public List<NodeTilesListItem> GetChildObjects()
		{
			//pridan typ
			using (var scope = ConnectionScope.Get())
			{
				// Only nodes that have a row in vPropertyKind_Asset are listed, with the class
				// name in the user's locale. With CheckRights an extra join keeps only nodes the
				// person can read. The personId parameter is passed either way.
				var sql = @"SELECT 
                                n.intNodeId nodeId, 
                                n.txtName nodeName, 
                                cl.LocalizedText className,
                                n.lintIconId iconId,
	                            n.lintClassId classId
                            FROM tblNode n
                            INNER JOIN vPropertyKind_Asset A ON n.intNodeId = A.intNodeId
                            INNER JOIN vClassLoc cl ON cl.lintClassId = n.lintClassId and cl.ClassLocaleId = @localeId
                            " + (CheckRights ? "INNER JOIN vPersonNodeRight_Read rr on rr.liNodeId=n.intNodeId and rr.liPersonId=@personId" : "") +
                                "\r\n                            ";
					if (OnlyResponsibleAsset)
					{
						// Responsible mode lists active nodes whose inherited kind-code 145 value
						// points at the parent, excluding nodes that are already direct children
						// of it.
						sql += @"WHERE n.IsActive = 1 and n.intNodeId IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue = @parentNodeId)
                            AND n.intNodeId NOT IN (SELECT lintNodeId FROM tblNodeParent WHERE lintParentNodeId = @parentNodeId)
                            ORDER BY n.IsHidden, cl.LocalizedText, n.txtName";
					}
					else
					{
						// Default mode lists direct children of the parent. It drops those whose
						// kind-code 145 value points at a different node, and keeps children where
						// that value is null or equals the parent.
						sql += @"WHERE exists(select 1 from tblNodeParent np where np.lintParentNodeId=@parentNodeId and np.lintNodeId=n.intNodeId)
                            AND n.intNodeId NOT IN (SELECT lintNodeId FROM vPropertyKindInherited WHERE intKindCode = 145 AND NodeIdValue IS NOT NULL AND NodeIdValue <> @parentNodeId)
                            ORDER BY n.IsHidden, cl.LocalizedText, n.txtName";
					}

				// Rows are dynamic, so the NodeTilesListItem constructor is bound at runtime from
				// the aliased column names. CheckRights becomes each tile's UseRights.
				return new List<NodeTilesListItem>(scope.Connection.Query(sql, new { parentNodeId = this.ParentNodeId, personId = PersonPrincipal.CurrentPersonId, localeId = PersonPrincipal.CurrentPerson.LocaleId() }, scope.Transaction)
					.Select(row => new NodeTilesListItem(row.nodeId, row.nodeName, row.className, row.classId, row.iconId, this.CheckRights)));
			}
		}
	}
	
	public class NodeSoftwareModel
	{
		/// <summary>
		/// Grid modes: extended for software managers of the computer node, basic for everyone
		/// else.
		/// </summary>
		public enum SoftwareGridModes
		{
			 basic=1,extended=2
		}

		public NodeSoftwareGrid Grid { get; private set; }

		/// <summary>
		/// vrati datum posledni detekce software u compu
		/// </summary>
        public string LastSwDetection
        {
            get
            {
                // Returns an empty string when no NodeDetailsModel has been set.
                if (Node == null)
                    return string.Empty;

                using (var scope = ConnectionScope.Get())
                {
                    // The inner query picks a computer-class node linked under the given node in
                    // tblNodeParent, whose lintParentId is that node or which is the node itself.
                    // The outer query takes the newest detect row of kind 2 for it, by dUpdated.
                    var date = scope.Connection.Query<DateTime?>(@"
                    SELECT TOP 1 dteCreated 
                    FROM tblDetect 
                    WHERE lintDetectKindId=2 
                        AND lintComputerNodeId=(
                            select top 1 npc.intNodeId 
		                    from tblNode n
			                    join tblNodeParent np on np.lintParentNodeId=n.intNodeId
			                    join tblNode npc on npc.intNodeId=np.lintNodeId and (npc.lintParentId=n.intNodeId or npc.intNodeId=n.intNodeId) and npc.lintClassId IN (SELECT intClassId FROM tblClass WHERE bComputer = 1)
		                    where n.intNodeId=@nodeId)
                    ORDER BY dUpdated DESC
                    ", new { nodeId = Node.Node.intNodeId }, scope.Transaction).SingleOrDefault();

                    // No detection row, or a null date, shows the localized Unknown text.
                    if (!date.HasValue)
                        return Resources.Localization.Unknown;

                    // The stored date is treated as UTC and converted to the current user's local
                    // time before formatting.
                    return PersonPrincipal.Current.LocalIdentity.Details.ConvertUtcDateToLocal(date.Value).ToString();
                }
            }
        }
		public NodeDetailsModel Node { get; set; }
		public NodeSoftwareModel(NodeDetailsModel model)
		{
			this.Node = model;
			SoftwareGridModes mode;
			// ComputerNodeId is read twice here, and for a Device node each read runs its lookup
			// query.
			if (PersonPrincipal.Current.LocalIdentity.IsComputerSwManager(Node.ComputerNodeId))
				mode = SoftwareGridModes.extended;
			else
				mode = SoftwareGridModes.basic;
			// The grid is built on ComputerNodeId, so a Device node shows the software of its
			// computer node. LoadState is called only after the grid exists.
			this.Grid = new NodeSoftwareGrid(Node.ComputerNodeId, mode);//node muze byt i device
			this.Grid.LoadState();
		}
	}



}
