/*
 * Supports checking assets in open inventories, meaning tblInventory rows with dteClosed NULL: it
 * records whether an asset was found, and it answers who holds unchecked assets.
 * IsEverythingChecked and GetNotificationReceivers share one asset-to-user mapping, built from
 * properties of kind code 145 and from parent nodes of class 7, and apply it to assets whose
 * dRead_Date is still NULL. GetLocalizedNotifications supplies the message text and subject for
 * the default locale and for each enabled locale.
 */
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Dapper;
using Dapper.Contrib.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database
{
    public class tblInventoryAsset
    {
        /// <summary>
        /// When found is set, stamps dRead_Date with the database server's UTC time and stores the
        /// state, note, confirming login and reason. When found is null, only NoteForAdmin changes
        /// and the asset stays unread.
        /// </summary>
        public static bool UpdateInventoryAsset(int id, bool? found, string note, int? reasonId, string personLogin)
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                if (found != null)
                {
                    sqlTrans.Connection.Query<int>
                    (
                    @"
                    UPDATE tblInventoryAsset SET 
                        dRead_Date = GETUTCDATE(), 
                        txtRead_State = @txtRead_State, 
                        NoteForAdmin = @note, 
                        ConfirmedBy = @personLogin, 
                        AssetCheckReasonId = @reasonId 
                    WHERE intInventoryAssetId = @id",
                        new {
                            txtRead_State = (found == true) ? 2 : 1, // 1 is not found, 2 is found
                            id,
                            note,
                            personLogin,
                            reasonId
                        },
                        transaction: sqlTrans.Transaction
                    );
                }
                else
                {
                    sqlTrans.Connection.Query<int>
                    (
                        @"
                    UPDATE tblInventoryAsset SET NoteForAdmin = @note WHERE intInventoryAssetId = @id",
                        new { id, note },
                        transaction: sqlTrans.Transaction
                    );
                }
                // Always true: a missing id updates nothing, and database errors propagate as
                // exceptions rather than returning false.
                return true;
            }
        }

        public static bool IsUserResponsible(int personId)
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                // For each asset node of an open inventory whose kind-145 property points at a
                // node linked to this person in vAssetUserPerson, the inner query gives 0 if one
                // of its parents is that node and 1 otherwise. Assets with no tblNodeParent row
                // drop out of the inner join. MAX yields 1 if any asset scored 1, and ISNULL
                // yields 0 when no rows remain. Example: asset A under the person's node scores 0
                // and asset B elsewhere scores 1, so the result is true.
                return sqlTrans.Connection.Query<bool>
                    (@"
                SELECT ISNULL(MAX(responsibility), 0) responsibility FROM
(
	SELECT distinct MIN(CASE WHEN np.lintParentNodeId = aup.NodeId THEN 0 ELSE 1 END) responsibility, IA.lintNodeId
	FROM tblInventoryAsset IA
	JOIN tblNode N ON N.intNodeId = IA.lintNodeId
	JOIN tblInventory I ON IA.lintInventoryId = I.intInventoryId
	LEFT join (
		select
			p.lintNodeId,
			p.NodeIdValue
		from tblProperty p
			join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145	--za majetek zodpovida
	) zmo on zmo.lintNodeId=N.intNodeId
	join vAssetUserPerson aup on aup.NodeId=zmo.NodeIdValue and aup.PersonId=@personId
	join tblNodeParent np ON np.lintNodeId = N.intNodeId
	WHERE I.dteClosed IS NULL
	group by IA.lintNodeId
) res", new { personId },
                transaction: sqlTrans.Transaction
                ).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns a count, not a flag: 0 means the user node has no unread asset left in a Web = 1
        /// pack of an open inventory. count(*) counts joined rows, so an asset reached through
        /// several packs is counted once per pack.
        /// </summary>
        public static int IsEverythingChecked(int userNodeId)
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                // The usr derived table maps each asset to a user node. A kind-145 property wins
                // where it names a node, and a class-7 parent counts only when no property names a
                // different node. Example: property 10 with parent 20 yields only (asset, 10);
                // property 10 with parent 10 yields one row, from the second branch.
                return sqlTrans.Connection.Query<int>
                    (
                @"
                select count(*) notChecked
from tblInventory i
	join tblInventoryAssetPack iap on iap.lintInventoryId=i.intInventoryId and iap.Web = 1
	join tblInventoryAssetPackRel iapr on iapr.lintInventoryAssetPackId = iap.intInventoryAssetPackId
	join tblInventoryAsset ia on ia.intInventoryAssetId=iapr.lintInventoryAssetId
	join (
		select
			p.lintNodeId AssetNodeId,
			p.NodeIdValue UserNodeId
		from tblProperty p
			join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			left join (
				select
					np.lintNodeId AssetNodeId,
					nu.intNodeId UserNodeId
				from tblNodeParent np
					join tblNode nu on nu.intNodeId=np.lintParentNodeId and nu.lintClassId=7
			) usr on usr.AssetNodeId=p.lintNodeId and usr.UserNodeId=p.NodeIdValue
		where usr.UserNodeId is null

		union all

		select
			np.lintNodeId AssetNodeId,
			nu.intNodeId UserNodeId
		from tblNodeParent np
			join tblNode nu on nu.intNodeId=np.lintParentNodeId and nu.lintClassId=7
			left join (
				select
					p.lintNodeId AssetNodeId,
					p.NodeIdValue UserNodeId
				from tblProperty p
					join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			) zmz on zmz.AssetNodeId=np.lintNodeId and zmz.UserNodeId!=nu.intNodeId
		where zmz.UserNodeId is null
	) usr on usr.AssetNodeId=ia.lintNodeId
where i.dteClosed is null 
	and ia.dRead_Date is null
	and usr.UserNodeId = @userNodeId", new { userNodeId },
                transaction: sqlTrans.Transaction
                ).FirstOrDefault();
            }
        }

        public static List<AssetCheckNotificationLocale> GetLocalizedNotifications()
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                // The first branch builds the default row (defaultLocale = 1) from tString 78 as
                // Text and 77 as Subject, with the locale taken via tDb. The second branch adds
                // one row for each enabled locale that has localizations of both records
                // (defaultLocale = 0). UNION removes identical rows.
                return sqlTrans.Connection.Query<AssetCheckNotificationLocale>(
                @"select TL.iLocaleId, S.mString Text, S2.mString Subject, 1 as defaultLocale from tString S
  join tDb on 1=1
  left join tLocale TL on tDb.iDbLocaleId = TL.iLocaleId
  left join tString S2 on S2.iStringId = 77
  where S.iStringId = 78
  union
  select TL.iLocaleId, L.mLocalization Text, L2.mLocalization Subject, 0 as defaultLocale from tLocalization L
  left join tLocale TL on L.iLocaleId = TL.iLocaleId
  join tLocalization L2 on L2.iLocaleId = TL.iLocaleId and L2.sTable = 'tString' and L2.sAttribute = 'mString' and L2.iRecordId = 77 and TL.bLocaleEnabled = 1
  where L.sTable = 'tString' and L.sAttribute = 'mString' and L.iRecordId = 78 and TL.bLocaleEnabled = 1", null,
                transaction: sqlTrans.Transaction
                ).ToList();
            }
        }

        public static List<AssetCheckReceivers> GetNotificationReceivers()
        {
            using (ScopeInfo sqlTrans = ConnectionScope.Get())
            {
                // Uses the same asset-to-user mapping as IsEverythingChecked and keeps only
                // persons whose account is not disabled. Grouping by email and locale lists each
                // pair once, even when the person holds many unread assets.
                return sqlTrans.Connection.Query<AssetCheckReceivers>(
                @"select
	p.sPersonEmail, p.iPersonLocaleId
from tblInventory i
	join tblInventoryAssetPack iap on iap.lintInventoryId=i.intInventoryId and iap.Web = 1
	join tblInventoryAssetPackRel iapr on iapr.lintInventoryAssetPackId = iap.intInventoryAssetPackId
	join tblInventoryAsset ia on ia.intInventoryAssetId=iapr.lintInventoryAssetId
	join (
		select
			p.lintNodeId AssetNodeId,
			p.NodeIdValue UserNodeId
		from tblProperty p
			join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			left join (
				select
					np.lintNodeId AssetNodeId,
					nu.intNodeId UserNodeId
				from tblNodeParent np
					join tblNode nu on nu.intNodeId=np.lintParentNodeId and nu.lintClassId=7
			) usr on usr.AssetNodeId=p.lintNodeId and usr.UserNodeId=p.NodeIdValue
		where usr.UserNodeId is null

		union all

		select
			np.lintNodeId AssetNodeId,
			nu.intNodeId UserNodeId
		from tblNodeParent np
			join tblNode nu on nu.intNodeId=np.lintParentNodeId and nu.lintClassId=7
			left join (
				select
					p.lintNodeId AssetNodeId,
					p.NodeIdValue UserNodeId
				from tblProperty p
					join tblKind k on k.intKindId=p.lintKindId and k.intKindCode=145
			) zmz on zmz.AssetNodeId=np.lintNodeId and zmz.UserNodeId!=nu.intNodeId
		where zmz.UserNodeId is null
	) usr on usr.AssetNodeId=ia.lintNodeId
	join vAssetUserPerson aup on aup.NodeId=usr.UserNodeId
	join tPerson p on p.iPersonId=aup.PersonId and p.bPersonAccountDisabled = 0
where i.dteClosed is null 
	and ia.dRead_Date is null
group by p.sPersonEmail, p.iPersonLocaleId", null,
                transaction: sqlTrans.Transaction
                ).ToList();
            }
        }
    }
}
