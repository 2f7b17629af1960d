-- Views and functions of asset management (api_am.sql) that read tables of the files loaded after
-- api_am.sql (tLocale and tLocalization of api_common.sql, tHdTicket of api_sd.sql, tString and the
-- entities of models.sql); this file loads after them. PostgreSQL as described at the top of
-- schema.sql.

-- Classes with their names, which the code writes to tblDict (ObjectTypeRepository.Insert and Update, tblDict of
-- models.sql).
CREATE OR REPLACE VIEW vclass AS
SELECT c.intclassid, coalesce(d.txttext, c.txtclass) AS txtclass, c.bcomputer FROM tblclass c LEFT JOIN tbldict d ON d.lintclassid = c.intclassid;

-- Objects with their class.
CREATE OR REPLACE VIEW vNodeClass AS
SELECT n.*, c.txtClass, c.bComputer FROM tblNode n JOIN vClass c ON c.intClassId = n.lintClassId;

-- Properties of objects with their kind: every property (vPropertyKindInherited, also the values an
-- object takes from an object above it, lintParentNodeId that object) and the object's own ones
-- (vPropertyKind). A value the directory import keeps (a system kind of an object imported from the
-- directory) is not changed by hand (bFromAD, bCanModify); bDetected: detections fill the kind for
-- the object's class (tDetectedClassKind).
CREATE OR REPLACE VIEW vPropertyKindInherited AS
SELECT p.intPropertyId, p.lintNodeId, p.lintKindId, p.txtValue, p.intNameOrder, p.bolInheritable, p.NodeIdValue,
       p.ParentNodeId, p.ParentNodeId AS lintParentNodeId, p.intState,
       k.intKindCode, k.txtName AS txtKind, k.KindDataTypeId, k.intFlags,
       CASE WHEN n.txtLDAPGUID IS NOT NULL AND k.intKindCode IS NOT NULL THEN 1 ELSE 0 END AS bFromAD,
       CASE WHEN n.txtLDAPGUID IS NOT NULL AND k.intKindCode IS NOT NULL THEN 0 ELSE 1 END AS bCanModify,
       CASE WHEN EXISTS (SELECT 1 FROM tDetectedClassKind d WHERE d.liClassId = n.lintClassId AND d.liKindId = p.lintKindId) THEN 1 ELSE 0 END AS bDetected
FROM tblProperty p JOIN tblKind k ON k.intKindId = p.lintKindId JOIN tblNode n ON n.intNodeId = p.lintNodeId;

CREATE OR REPLACE VIEW vPropertyKind AS
SELECT * FROM vPropertyKindInherited WHERE ParentNodeId IS NULL;

CREATE OR REPLACE VIEW vPropertyFromAD AS
SELECT lintNodeId AS intNodeId, intPropertyId, bFromAD, bCanModify FROM vPropertyKindInherited;

-- Assets: objects that carry an inventory (kind 11), serial (12) or evidentiary (102) number.
CREATE OR REPLACE VIEW vPropertyKind_Asset AS
SELECT lintNodeId AS intNodeId,
       max(CASE WHEN intKindCode = 11 THEN txtValue END) AS InventoryNumber,
       max(CASE WHEN intKindCode = 12 THEN txtValue END) AS SerialNumber,
       max(CASE WHEN intKindCode = 102 THEN txtValue END) AS EvidentiaryNumber
FROM vPropertyKindInherited WHERE intKindCode IN (11, 12, 102)
GROUP BY lintNodeId;

-- The department (kind 39) and the cost centre (kind 57) of objects.
CREATE OR REPLACE VIEW vPropertyKind_Department AS
SELECT * FROM vPropertyKindInherited WHERE intKindCode = 39;

CREATE OR REPLACE VIEW vNodeCostCentre AS
SELECT lintNodeId AS NodeId, max(txtValue) AS Centre FROM vPropertyKindInherited WHERE intKindCode = 57 GROUP BY lintNodeId;

-- Asset users (objects of class 7) and the people whose login is the user's user name (kind 5).
CREATE OR REPLACE VIEW vAssetUser AS
SELECT n.intNodeId, n.txtName, u.txtValue AS "user", pn.txtValue AS PersonalNum
FROM tblNode n
LEFT JOIN vPropertyKind u ON u.lintNodeId = n.intNodeId AND u.intKindCode = 5
LEFT JOIN vPropertyKind pn ON pn.lintNodeId = n.intNodeId AND pn.intKindCode = 74
WHERE n.lintClassId = 7;

CREATE OR REPLACE VIEW vAssetUserPerson AS
SELECT DISTINCT u.intNodeId AS NodeId, p.iPersonId AS PersonId
FROM vAssetUser u JOIN tPerson p ON lower(u."user") IN (lower(p.sPersonLogin), lower(p.SamAccountName))
WHERE p.dPersonRemoved IS NULL;

-- Names of languages (LCIDs): the locales.
CREATE OR REPLACE VIEW vLang AS
SELECT iLocaleId AS intNameLangId, sLocale AS txtLang FROM tLocale;

-- Each property kind in each language: the translation of its name, or its own name.
CREATE OR REPLACE VIEW vKindLoc AS
SELECT k.*, l.iLocaleId AS KindLocaleId, coalesce(z.mLocalization, k.txtName) AS LocalizedName
FROM tblKind k
CROSS JOIN tLocale l
LEFT JOIN tLocalization z ON z.sTable = 'tblKind' AND z.sAttribute = 'txtName' AND z.iRecordId = k.intKindId AND z.iLocaleId = l.iLocaleId;

-- Settings (tProperty) whose text is translated, in each language.
CREATE OR REPLACE VIEW vPropertyLoc AS
SELECT p.id, p.sProperty, l.iLocaleId AS LocaleId, coalesce(z.mLocalization, p.sPropertyValue) AS LocalizedStringValue
FROM tProperty p
CROSS JOIN tLocale l
LEFT JOIN tLocalization z ON z.sTable = 'tProperty' AND z.sAttribute = 'sPropertyValue' AND z.iRecordId = p.id AND z.iLocaleId = l.iLocaleId;

-- Reasons of an asset not found at an asset check, in each language.
CREATE OR REPLACE VIEW AssetCheckReasonLoc AS
SELECT r.id AS AssetCheckReasonId, l.iLocaleId AS LocaleId, coalesce(z.mLocalization, r.Name) AS Name
FROM AssetCheckReason r
CROSS JOIN tLocale l
LEFT JOIN tLocalization z ON z.sTable = 'AssetCheckReason' AND z.sAttribute = 'Name' AND z.iRecordId = r.id AND z.iLocaleId = l.iLocaleId;

-- The products of a computer's software profile with their presence (tSwPresence: required,
-- allowed, forbidden), the computer's own exceptions (tNodeProduct) taking precedence.
CREATE OR REPLACE VIEW vSwProfileProduct_Node AS
SELECT liNodeId, liProductId, liSwPresenceId FROM tNodeProduct
UNION ALL
SELECT n.intNodeId, pp.liProductId, pp.liSwPresenceId
FROM tblNode n JOIN tSwProfileProduct pp ON pp.liSwProfileId = n.liSwProfileId
WHERE NOT EXISTS (SELECT 1 FROM tNodeProduct x WHERE x.liNodeId = n.intNodeId AND x.liProductId = pp.liProductId);

-- The last alert not resolved yet about a product on a computer.
CREATE OR REPLACE VIEW vSamAlertLast AS
SELECT DISTINCT ON (ComputerId, ProductId) *
FROM SamAlert WHERE ResolvedDate IS NULL
ORDER BY ComputerId, ProductId, SentDate DESC, id DESC;

-- Health of objects (ObjectHealthViewModel.Health): an open request of a process that affects the
-- health of objects (TicketType.TicketTypeNodeHealthImpactId: 2 incident, 3 change) linked to the
-- object, or an incident of an object linked to it by a relation that affects health; else OK.
CREATE OR REPLACE VIEW vNodeHealth AS
WITH own AS (
    SELECT tn.NodeId, max(CASE tt.TicketTypeNodeHealthImpactId WHEN 2 THEN 3 WHEN 3 THEN 2 END) AS Status
    FROM TicketNode tn
    JOIN tHdTicket t ON t.iHdTicketId = tn.TicketId AND t.dHdTicketRemoved IS NULL AND t.dHdTicketResolved IS NULL AND t.ClosedDate IS NULL
    JOIN tHdSection s ON s.iHdSectionId = t.liHdTicketHdSectionId
    JOIN TicketType tt ON tt.id = s.TicketTypeId AND tt.TicketTypeNodeHealthImpactId IN (2, 3)
    WHERE tn.Removed IS NULL
    GROUP BY tn.NodeId
), linked AS (
    SELECT CASE WHEN o.NodeId = r.BeginNodeId THEN r.EndNodeId ELSE r.BeginNodeId END AS NodeId, 4 AS Status
    FROM own o
    JOIN NodeRelation r ON o.NodeId IN (r.BeginNodeId, r.EndNodeId) AND r.RemovedDate IS NULL
    JOIN NodeRelationType rt ON rt.id = r.NodeRelationTypeId AND rt.AffectsNodeHealth = 1
    WHERE o.Status = 3
)
SELECT n.intNodeId AS NodeId, coalesce(max(x.Status), 1) AS NodeHealthStatusId
FROM tblNode n LEFT JOIN (SELECT * FROM own UNION ALL SELECT * FROM linked) x ON x.NodeId = n.intNodeId
GROUP BY n.intNodeId;

-- Companies (tAccount) whose name, numbers, contacts or address hold the expression (all of them
-- for an empty one; only the given account when AccountId is set), with their addresses as text.
CREATE OR REPLACE FUNCTION ftCompanySearch(Expression citext, AccountId integer)
RETURNS TABLE (AccountId integer, Address citext, Address2 citext) LANGUAGE sql STABLE AS $$
    SELECT a.iAccountId,
           concat_ws(', ', nullif(ad.Street, ''), nullif(concat_ws(' ', nullif(ad.ZIP, ''), nullif(ad.City, '')), ''), nullif(ad.Country, ''))::citext,
           concat_ws(', ', nullif(ad2.Street, ''), nullif(concat_ws(' ', nullif(ad2.ZIP, ''), nullif(ad2.City, '')), ''), nullif(ad2.Country, ''))::citext
    FROM tAccount a
    LEFT JOIN tAddress ad ON ad.id = a.AddressId
    LEFT JOIN tAddress ad2 ON ad2.id = a.Address2Id
    WHERE ($2 IS NULL OR a.iAccountId = $2)
      AND (coalesce($1, '') = ''
           OR concat_ws(' ', a.sAccount, a.IdentificationNumber, a.TaxIdentificationNumber, a.Email, a.Email2, a.Phone, a.Phone2, a.Web,
                        ad.Street, ad.City, ad.ZIP, ad.Country, ad2.Street, ad2.City, ad2.ZIP, ad2.Country)::citext LIKE '%' || $1 || '%')
$$;

-- The people who manage the software of a computer: whoever is responsible for it (a property of
-- kind 145, also one it takes from an object above it), else the asset user it is entrusted to
-- (the nearest object of class 7 above it); SwManagerPersonId the person of that asset user.
CREATE OR REPLACE FUNCTION ftComputerSwManager(ComputerId integer)
RETURNS TABLE (SwManagerNodeId integer, SwManagerPersonId integer) LANGUAGE sql STABLE AS $$
    WITH m AS (
        SELECT coalesce(
            (SELECT p.NodeIdValue FROM vPropertyKindInherited p WHERE p.lintNodeId = $1 AND p.intKindCode = 145 AND p.NodeIdValue IS NOT NULL
             ORDER BY p.ParentNodeId NULLS FIRST LIMIT 1),
            (SELECT u.intNodeId FROM tblNodeParent np JOIN tblNode u ON u.intNodeId = np.lintParentNodeId AND u.lintClassId = 7
             WHERE np.lintNodeId = $1 AND np.lintParentNodeId <> $1
             ORDER BY (SELECT count(*) FROM tblNodeParent a WHERE a.lintNodeId = u.intNodeId) DESC LIMIT 1)) AS NodeId
    )
    SELECT m.NodeId, aup.PersonId FROM m LEFT JOIN vAssetUserPerson aup ON aup.NodeId = m.NodeId WHERE m.NodeId IS NOT NULL
$$;

-- Names of objects from their properties: an object whose own properties have a name order
-- (intNameOrder > 0) is named by their values in that order; the paths (txtPath: the names of the
-- objects above, joined by '/') below a renamed object follow. spCalcNodeNameList takes the ids as
-- a comma list; the others name one object, its subtree, or every object of its class.
CREATE OR REPLACE FUNCTION spCalcNodeNameList(objectIds text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    ids integer[] := ARRAY(SELECT trim(x)::integer FROM unnest(string_to_array(objectIds, ',')) x WHERE trim(x) ~ '^[0-9]+$');
BEGIN
    UPDATE tblNode n SET txtName = x.name
    FROM (SELECT lintNodeId, string_agg(txtValue, ' ' ORDER BY intNameOrder, intPropertyId) AS name
          FROM vProperty
          WHERE lintNodeId = ANY (ids) AND ParentNodeId IS NULL AND intNameOrder > 0 AND coalesce(txtValue, '') <> ''
          GROUP BY lintNodeId) x
    WHERE n.intNodeId = x.lintNodeId AND n.txtName IS DISTINCT FROM x.name;

    WITH RECURSIVE t AS (
        SELECT n.intNodeId, coalesce(nullif(n.txtPath, '') || '/', '') || coalesce(n.txtName, '') AS childPath
        FROM tblNode n WHERE n.intNodeId = ANY (ids)
        UNION
        SELECT c.intNodeId, t.childPath || '/' || coalesce(c.txtName, '') FROM tblNode c JOIN t ON c.lintParentId = t.intNodeId
    )
    UPDATE tblNode c SET txtPath = t.childPath FROM t WHERE c.lintParentId = t.intNodeId AND c.txtPath IS DISTINCT FROM t.childPath;
END
$$;

CREATE OR REPLACE FUNCTION spCalcNodeName(objectId integer) RETURNS void LANGUAGE sql AS $$
    SELECT spCalcNodeNameList($1::text)
$$;

CREATE OR REPLACE FUNCTION spCalcNodeNameSubtree(objectId integer) RETURNS void LANGUAGE sql AS $$
    WITH RECURSIVE s AS (
        SELECT intNodeId FROM tblNode WHERE intNodeId = $1
        UNION SELECT c.intNodeId FROM tblNode c JOIN s ON c.lintParentId = s.intNodeId
    )
    SELECT spCalcNodeNameList(string_agg(intNodeId::text, ',')) FROM s
$$;

CREATE OR REPLACE FUNCTION spCalcNodeNameClass(objectId integer) RETURNS void LANGUAGE sql AS $$
    SELECT spCalcNodeNameList(string_agg(n.intNodeId::text, ','))
    FROM tblNode n WHERE n.lintClassId = (SELECT lintClassId FROM tblNode WHERE intNodeId = $1)
$$;

-- Removes detections (a comma list of ids) with what they found.
CREATE OR REPLACE FUNCTION spRemoveDetects(DetectIds text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    ids integer[] := ARRAY(SELECT trim(x)::integer FROM unnest(string_to_array(DetectIds, ',')) x WHERE trim(x) ~ '^[0-9]+$');
BEGIN
    DELETE FROM tblRegValue WHERE lintDetectId = ANY (ids);
    DELETE FROM DetRegUninstall WHERE DetectId = ANY (ids);
    DELETE FROM tblDetectOpts WHERE lintDetectId = ANY (ids);
    DELETE FROM DetectEventLog WHERE DetectId = ANY (ids);
    DELETE FROM tblDetect WHERE intDetectId = ANY (ids);
END
$$;

-- Takes a licence item from the object it is assigned to, and logs it (LicHistItemAssign).
CREATE OR REPLACE FUNCTION spTakeLicence(LicHistItemId integer) RETURNS void LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO LicHistItemAssign (LicHistId, SrcNodeId, AssignedDate, LicInfo, ItemInfo)
    SELECT i.lintLicHistId, i.NodeId, timezone('UTC', now()), h.txtLicName, coalesce(i.txtInventoryNum, i.ActivationKey)
    FROM tblLicHistItem i JOIN tblLicHist h ON h.intLicHistId = i.lintLicHistId
    WHERE i.intLicHistItemId = $1 AND i.NodeId IS NOT NULL;
    UPDATE tblLicHistItem SET NodeId = NULL WHERE intLicHistItemId = $1;
END
$$;

-- Removes objects (a comma list of ids) with everything below them (childOnly: only what is below
-- them) and what belongs to them: properties, links, notes, diary, rights, installations,
-- detections; their licence items are taken back and values naming them are cleared. Everything
-- goes at once, so maxCount (how many a call may remove) does not limit it.
CREATE OR REPLACE FUNCTION spRemoveObjects(objectIds text, childOnly smallint, maxCount integer) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    ids integer[] := ARRAY(SELECT trim(x)::integer FROM unnest(string_to_array(objectIds, ',')) x WHERE trim(x) ~ '^[0-9]+$');
    s integer[];
BEGIN
    WITH RECURSIVE t AS (
        SELECT intNodeId, 0 AS lvl FROM tblNode WHERE intNodeId = ANY (ids)
        UNION SELECT c.intNodeId, 1 FROM tblNode c JOIN t ON c.lintParentId = t.intNodeId
    )
    SELECT array_agg(DISTINCT intNodeId) INTO s FROM t WHERE coalesce(childOnly, 0) = 0 OR lvl > 0;
    IF s IS NULL THEN
        RETURN;
    END IF;
    PERFORM spTakeLicence(intLicHistItemId) FROM tblLicHistItem WHERE NodeId = ANY (s);
    PERFORM spRemoveDetects(string_agg(intDetectId::text, ',')) FROM tblDetect WHERE lintComputerNodeId = ANY (s);
    DELETE FROM tblDetectOpts WHERE lintComputerNodeId = ANY (s);
    DELETE FROM tblInstHist WHERE lintComputerNodeId = ANY (s);
    DELETE FROM tblInstTrial WHERE lintComputerNodeId = ANY (s);
    DELETE FROM tblLicTrans WHERE NodeId = ANY (s) OR LicNodeId = ANY (s);
    DELETE FROM tblProperty WHERE lintNodeId = ANY (s);
    UPDATE tblProperty SET NodeIdValue = NULL, txtValue = NULL WHERE NodeIdValue = ANY (s);
    DELETE FROM NodeDocument WHERE lintNodeId = ANY (s);
    DELETE FROM tblNotice WHERE lintNodeId = ANY (s);
    DELETE FROM tblLog WHERE lintNodeId = ANY (s);
    DELETE FROM tblHistory WHERE lintNodeId = ANY (s);
    DELETE FROM tblUserNodeRight WHERE lintNodeId = ANY (s);
    DELETE FROM NodeRelation WHERE BeginNodeId = ANY (s) OR EndNodeId = ANY (s);
    DELETE FROM tNodeProduct WHERE liNodeId = ANY (s);
    DELETE FROM tblNodeParent WHERE lintNodeId = ANY (s) OR lintParentNodeId = ANY (s);
    DELETE FROM tblNode WHERE intNodeId = ANY (s);
END
$$;

-- The flag of objects (a comma list of ids; recalculateAll: every object) that a property their
-- class requires (RequiredForAllClasses, RequiredClassKind) has no value.
CREATE OR REPLACE FUNCTION spRequiredPropertyValuesCheck(nodeIds text, recalculateAll boolean) RETURNS void LANGUAGE sql AS $$
    UPDATE tblNode n SET RequiredPropertyAlert = CASE WHEN EXISTS (
            SELECT 1 FROM tblKind k
            WHERE (k.RequiredForAllClasses = 1 OR EXISTS (SELECT 1 FROM RequiredClassKind r WHERE r.KindId = k.intKindId AND r.ClassId = n.lintClassId))
              AND NOT EXISTS (SELECT 1 FROM tblProperty p WHERE p.lintNodeId = n.intNodeId AND p.lintKindId = k.intKindId
                                AND (coalesce(p.txtValue, '') <> '' OR p.NodeIdValue IS NOT NULL)))
        THEN 1 ELSE 0 END
    WHERE coalesce($2, false)
       OR n.intNodeId IN (SELECT trim(x)::integer FROM unnest(string_to_array($1, ',')) x WHERE trim(x) ~ '^[0-9]+$')
$$;

-- Writes a setting (tProperty), adding it when it is missing.
CREATE OR REPLACE FUNCTION spUpdateInsertProperty(DbName citext, PropertyValue citext) RETURNS void LANGUAGE sql AS $$
    INSERT INTO tProperty (sProperty, sPropertyValue) VALUES ($1, $2)
    ON CONFLICT (sProperty) DO UPDATE SET sPropertyValue = EXCLUDED.sPropertyValue
$$;

-- A free name for the copy of a property kind's values kept when its data type changes.
CREATE OR REPLACE FUNCTION fnGetBackupKindName(kindId integer) RETURNS citext LANGUAGE sql STABLE AS $$
    SELECT k.txtName || ' (backup' || CASE WHEN i = 1 THEN '' ELSE ' ' || i END || ')'
    FROM tblKind k, generate_series(1, 1000) i
    WHERE k.intKindId = $1
      AND NOT EXISTS (SELECT 1 FROM tblKind o WHERE o.txtName = k.txtName || ' (backup' || CASE WHEN i = 1 THEN '' ELSE ' ' || i END || ')')
    ORDER BY i LIMIT 1
$$;

-- Converts the values of a kind to numbers (spConvertPropertiesToFloat) or dates
-- (spConvertPropertiesToDate): every value is kept first in a new text kind named newKindName; a
-- value that converts is written in the form the kind's type keeps (numbers with '.', dates
-- 'DD. MM. YYYY' as the web app writes them), one that does not is removed from the kind.
CREATE OR REPLACE FUNCTION spConvertPropertiesToFloat(intKindId integer, newKindName citext) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    backupId integer;
BEGIN
    IF EXISTS (SELECT 1 FROM tblProperty WHERE lintKindId = $1 AND coalesce(txtValue, '') <> '') THEN
        INSERT INTO tblKind (txtName, KindDataTypeId, intOrder, lintIconId)
        SELECT $2, 1, (SELECT coalesce(max(intOrder), 0) + 1 FROM tblKind), lintIconId FROM tblKind WHERE tblKind.intKindId = $1
        RETURNING tblKind.intKindId INTO backupId;
        INSERT INTO tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable, ParentNodeId)
        SELECT lintNodeId, backupId, txtValue, bolInheritable, ParentNodeId FROM tblProperty WHERE lintKindId = $1 AND coalesce(txtValue, '') <> '';
    END IF;
    DELETE FROM tblProperty WHERE lintKindId = $1 AND coalesce(txtValue, '') <> '' AND trim(txtValue) !~ '^[-+]?[0-9]+([.,][0-9]+)?$';
    UPDATE tblProperty SET txtValue = replace(trim(txtValue), ',', '.') WHERE lintKindId = $1 AND coalesce(txtValue, '') <> '';
END
$$;

CREATE OR REPLACE FUNCTION spConvertPropertiesToDate(intKindId integer, newKindName citext) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    backupId integer;
    r record;
    d timestamp;
BEGIN
    IF EXISTS (SELECT 1 FROM tblProperty WHERE lintKindId = $1 AND coalesce(txtValue, '') <> '') THEN
        INSERT INTO tblKind (txtName, KindDataTypeId, intOrder, lintIconId)
        SELECT $2, 1, (SELECT coalesce(max(intOrder), 0) + 1 FROM tblKind), lintIconId FROM tblKind WHERE tblKind.intKindId = $1
        RETURNING tblKind.intKindId INTO backupId;
        INSERT INTO tblProperty (lintNodeId, lintKindId, txtValue, bolInheritable, ParentNodeId)
        SELECT lintNodeId, backupId, txtValue, bolInheritable, ParentNodeId FROM tblProperty WHERE lintKindId = $1 AND coalesce(txtValue, '') <> '';
    END IF;
    FOR r IN SELECT intPropertyId, txtValue FROM tblProperty WHERE lintKindId = $1 AND coalesce(txtValue, '') <> '' LOOP
        BEGIN
            IF trim(r.txtValue) !~ '^[0-9]' THEN
                RAISE EXCEPTION 'not a date';
            END IF;
            IF trim(r.txtValue) ~ '^[0-9]{1,2}\. ?[0-9]{1,2}\. ?[0-9]{4}' THEN
                d := to_timestamp(replace(trim(r.txtValue), ' ', ''), 'DD.MM.YYYY');
            ELSE
                d := r.txtValue::timestamp;
            END IF;
            UPDATE tblProperty SET txtValue = to_char(d, 'DD. MM. YYYY') WHERE intPropertyId = r.intPropertyId;
        EXCEPTION WHEN others THEN
            DELETE FROM tblProperty WHERE intPropertyId = r.intPropertyId;
        END;
    END LOOP;
END
$$;

-- The relations of a licence to other licences, seen from it: Begin* the licence itself, End* the
-- other one, Straight 1 when the licence is the relation's begin; the relation's name from each side.
CREATE OR REPLACE FUNCTION ftLicHistRelations(LicHistId integer)
RETURNS TABLE (id integer, BeginLicHistId integer, EndLicHistId integer, Straight smallint,
    BeginLicHistRelation citext, EndLicHistRelation citext, ModifiedDate timestamp(3), ModifiedByPerson citext,
    BeginDteDate timestamp, BeginTxtLicName citext, BeginTxtProductName citext, BeginTxtResellerCompany citext, BeginTxtLicType citext,
    BeginTxtProductType citext, BeginIntCurrentCount integer, BeginIntAssignedCount integer, BeginDteDateExpire timestamp,
    BeginTxtActivationKey citext, BeginTxtInventoryNum citext, BeginTxtInvoice citext, BeginTxtLang citext, BeginBolDowngrade smallint, BeginTxtMemo citext,
    EndDteDate timestamp, EndTxtLicName citext, EndTxtProductName citext, EndTxtResellerCompany citext, EndTxtLicType citext,
    EndTxtProductType citext, EndIntCurrentCount integer, EndIntAssignedCount integer, EndDteDateExpire timestamp,
    EndTxtActivationKey citext, EndTxtInventoryNum citext, EndTxtInvoice citext, EndTxtLang citext, EndBolDowngrade smallint, EndTxtMemo citext)
LANGUAGE sql STABLE AS $$
    WITH lic AS (
        SELECT lh.intLicHistId, lh.dteDate, lh.txtLicName, p.FullName, c.txtName AS Reseller, lt.LicType, pt.txtProductType, lh.LicenseCount,
               (SELECT sum(i.LicensesCount)::integer FROM tblLicHistItem i WHERE i.lintLicHistId = lh.intLicHistId AND i.NodeId IS NOT NULL) AS Assigned,
               lh.dteDateExpire, lh.txtActivationKey, lh.txtInventoryNum, d.IdNumber AS Invoice, lg.sLocale AS Lang,
               CASE WHEN EXISTS (SELECT 1 FROM LicDowngrade ld WHERE ld.LicHistId = lh.intLicHistId) THEN 1 ELSE 0 END::smallint AS Downgrade,
               lh.txtMemo
        FROM tblLicHist lh
        LEFT JOIN tblProduct p ON p.intProductId = lh.lintProductId
        LEFT JOIN tblProductType pt ON pt.intProductTypeId = p.lintProductTypeId
        LEFT JOIN tLocale lg ON lg.iLocaleId = p.lintLangId
        LEFT JOIN LicType lt ON lt.id = lh.LicTypeId
        LEFT JOIN vLicHist_InvoiceDocumentLast il ON il.LicHistId = lh.intLicHistId
        LEFT JOIN tblDocument d ON d.id = il.AMDocumentId
        LEFT JOIN tblCompany c ON c.intCompanyId = d.lintResellerCompanyId
    ), rel AS (
        SELECT r.id, r.BeginLicHistId AS SelfId, r.EndLicHistId AS OtherId, 1::smallint AS Straight, t.BeginName AS SelfName, t.EndName AS OtherName, r.ModifiedDate, r.ModifiedByPersonId
        FROM LicHistRelation r JOIN LicHistRelationType t ON t.id = r.LicHistRelationTypeId WHERE r.BeginLicHistId = $1
        UNION ALL
        SELECT r.id, r.EndLicHistId, r.BeginLicHistId, 0::smallint, t.EndName, t.BeginName, r.ModifiedDate, r.ModifiedByPersonId
        FROM LicHistRelation r JOIN LicHistRelationType t ON t.id = r.LicHistRelationTypeId WHERE r.EndLicHistId = $1
    )
    SELECT rel.id, rel.SelfId, rel.OtherId, rel.Straight, rel.SelfName, rel.OtherName, rel.ModifiedDate, mp.sPerson,
           b.dteDate, b.txtLicName, b.FullName, b.Reseller, b.LicType, b.txtProductType, b.LicenseCount, b.Assigned, b.dteDateExpire,
           b.txtActivationKey, b.txtInventoryNum, b.Invoice, b.Lang, b.Downgrade, b.txtMemo,
           e.dteDate, e.txtLicName, e.FullName, e.Reseller, e.LicType, e.txtProductType, e.LicenseCount, e.Assigned, e.dteDateExpire,
           e.txtActivationKey, e.txtInventoryNum, e.Invoice, e.Lang, e.Downgrade, e.txtMemo
    FROM rel
    JOIN lic b ON b.intLicHistId = rel.SelfId
    JOIN lic e ON e.intLicHistId = rel.OtherId
    LEFT JOIN tPerson mp ON mp.iPersonId = rel.ModifiedByPersonId
$$;

-- The object tree as the tree control starts it: the roots (the objects of rootClassIds, a comma
-- list of ids, else the top objects the person sees; under a pseudo-root of id 0 when treeRootName
-- is given), and, opened down to them, the objects found (target: their name or, searchInProperties,
-- a property value holds searchText) and the object objectId. What the person sees: with object
-- rights (usingObjectsRights) what they may read unless they administer asset management, else
-- everything when they have a role in it; hidden objects, scrapped ones and templates as asked.
CREATE OR REPLACE FUNCTION internal.spObjectTree(personId integer, isAMAdmin smallint, usingObjectsRights smallint, haveAnyAmRole smallint,
    searchText citext, searchInNames smallint, searchInProperties smallint, objectId integer, showHidden smallint, rootClassIds text,
    treeRootName citext, showDiscardedAssets smallint, showTemplates smallint)
RETURNS TABLE (id integer, pId integer, icon integer, name citext, isParent smallint, classId integer, requiredPropertyAlert smallint,
    hideRequiredPropertyAlert smallint, isDefaultTemplate smallint, className citext, target smallint, drag smallint)
LANGUAGE sql STABLE AS $$
    WITH RECURSIVE v AS (
        SELECT n.intNodeId, n.lintParentId FROM tblNode n
        WHERE (CASE WHEN coalesce($3, 0) = 1
                    THEN coalesce($2, 0) = 1 OR EXISTS (SELECT 1 FROM vPersonNodeRight_Read r WHERE r.liPersonId = $1 AND r.liNodeId = n.intNodeId)
                    ELSE coalesce($4, 0) = 1 END)
          AND (coalesce($9, 0) = 1 OR n.IsHidden = 0)
          AND (coalesce($12, 1) = 1 OR n.IsDiscarded = 0)
          AND (coalesce($13, 0) = 1 OR n.IsTemplate = 0)
    ), roots AS (
        SELECT v.intNodeId FROM v
        WHERE CASE WHEN $10 IS NOT NULL
                   THEN v.intNodeId IN (SELECT trim(x)::integer FROM unnest(string_to_array($10, ',')) x WHERE trim(x) ~ '^[0-9]+$')
                   ELSE v.lintParentId IS NULL OR v.lintParentId NOT IN (SELECT intNodeId FROM v) END
    ), tree AS (
        SELECT intNodeId FROM roots
        UNION SELECT v.intNodeId FROM v JOIN tree t ON v.lintParentId = t.intNodeId
    ), hits AS (
        SELECT t.intNodeId FROM tree t JOIN tblNode n ON n.intNodeId = t.intNodeId
        WHERE coalesce($5, '') <> ''
          AND ((coalesce($6, 0) = 1 AND n.txtName LIKE '%' || $5 || '%')
               OR (coalesce($7, 0) = 1 AND EXISTS (SELECT 1 FROM vProperty p WHERE p.lintNodeId = n.intNodeId AND p.ParentNodeId IS NULL
                                                    AND p.txtValue LIKE '%' || $5 || '%')))
    ), up AS (
        SELECT n.intNodeId, n.lintParentId FROM tblNode n
        WHERE n.intNodeId IN (SELECT intNodeId FROM hits) OR (n.intNodeId = $8 AND n.intNodeId IN (SELECT intNodeId FROM tree))
        UNION
        SELECT n.intNodeId, n.lintParentId FROM up JOIN tblNode n ON n.intNodeId = up.lintParentId
        WHERE up.intNodeId NOT IN (SELECT intNodeId FROM roots) AND n.intNodeId IN (SELECT intNodeId FROM tree)
    ), shown AS (
        SELECT intNodeId FROM roots
        UNION SELECT intNodeId FROM up
        UNION SELECT t.intNodeId FROM tree t JOIN tblNode n ON n.intNodeId = t.intNodeId
        WHERE n.lintParentId IN (SELECT lintParentId FROM up) AND t.intNodeId NOT IN (SELECT intNodeId FROM roots)
    )
    SELECT * FROM (
        SELECT 0, NULL::integer, (SELECT intIconId FROM tblIcon WHERE uid = 195 LIMIT 1), $11, 1::smallint, 0, 0::smallint, 1::smallint,
               0::smallint, $11, 0::smallint, 0::smallint
        WHERE $11 IS NOT NULL
        UNION ALL
        SELECT n.intNodeId,
               CASE WHEN n.intNodeId IN (SELECT intNodeId FROM roots) THEN CASE WHEN $11 IS NOT NULL THEN 0 END ELSE n.lintParentId END,
               n.lintIconId, n.txtName,
               CASE WHEN EXISTS (SELECT 1 FROM v WHERE v.lintParentId = n.intNodeId) THEN 1 ELSE 0 END::smallint,
               n.lintClassId, n.RequiredPropertyAlert, CASE WHEN n.IsActive = 1 THEN 0 ELSE 1 END::smallint,
               CASE WHEN EXISTS (SELECT 1 FROM tblClass dc WHERE dc.DefaultObjectTemplateNodeId = n.intNodeId) THEN 1 ELSE 0 END::smallint,
               c.txtClass,
               CASE WHEN n.intNodeId IN (SELECT intNodeId FROM hits) THEN 1 ELSE 0 END::smallint,
               CASE WHEN coalesce($2, 0) = 1 THEN 1
                    WHEN coalesce($3, 0) = 1 THEN CASE WHEN EXISTS (SELECT 1 FROM vPersonNodeRight_Move m WHERE m.liPersonId = $1 AND m.liNodeId = n.intNodeId) THEN 1 ELSE 0 END
                    ELSE coalesce($4, 0) END::smallint
        FROM shown s JOIN tblNode n ON n.intNodeId = s.intNodeId LEFT JOIN vClass c ON c.intClassId = n.lintClassId
    ) t (id, pId, icon, name, isParent, classId, requiredPropertyAlert, hideRequiredPropertyAlert, isDefaultTemplate, className, target, drag)
    ORDER BY t.id <> 0, t.className, t.name
$$;

-- Objects for the suggestions: the first top ones the person sees whose name (spSearchObjectByName)
-- or one of whose property values (spSearchObjectByPropertyValue) holds searchedText; hidden ones
-- with includeHidden, templates only with templates, else objects that are not removed; with
-- treeRootName a pseudo-object of id 0 first for the top of the tree.
CREATE OR REPLACE FUNCTION internal.spSearchObjectByName(searchedText citext, top integer, personId integer, includeHidden smallint,
    isAmAdmin smallint, haveAnyAmRole smallint, nodeRightsOn smallint, treeRootName citext, templates smallint)
RETURNS TABLE (Id integer, Name citext, Path citext, ImgId integer, IsComputer smallint) LANGUAGE sql STABLE AS $$
    SELECT * FROM (
        SELECT 0, $8, NULL::citext, (SELECT intIconId FROM tblIcon WHERE uid = 195 LIMIT 1), 0::smallint
        WHERE $8 IS NOT NULL AND (coalesce($1, '') = '' OR $8 LIKE '%' || $1 || '%')
        UNION ALL
        (SELECT n.intNodeId, n.txtName, n.txtPath, n.lintIconId, c.bComputer
         FROM tblNode n JOIN tblClass c ON c.intClassId = n.lintClassId
         WHERE (coalesce($1, '') = '' OR n.txtName LIKE '%' || $1 || '%')
           AND (coalesce($4, 0) = 1 OR n.IsHidden = 0)
           AND CASE WHEN coalesce($9, 0) = 1 THEN n.IsTemplate = 1 ELSE n.IsTemplate = 0 AND n.IsRemoved = 0 END
           AND CASE WHEN coalesce($5, 0) = 1 THEN true
                    WHEN coalesce($7, 0) = 1 THEN EXISTS (SELECT 1 FROM vPersonNodeRight_Read r WHERE r.liPersonId = $3 AND r.liNodeId = n.intNodeId)
                    ELSE coalesce($6, 0) = 1 END
         ORDER BY length(n.txtName), n.txtName
         LIMIT $2)
    ) s (Id, Name, Path, ImgId, IsComputer)
$$;

CREATE OR REPLACE FUNCTION internal.spSearchObjectByPropertyValue(searchedText citext, top integer, personId integer, includeHidden smallint,
    isAmAdmin smallint, haveAnyAmRole smallint, nodeRightsOn smallint, templates smallint)
RETURNS TABLE (Id integer, Name citext, Value citext, PropertyName citext, Path citext, ImgId integer) LANGUAGE sql STABLE AS $$
    SELECT n.intNodeId, n.txtName, p.txtValue, k.txtName, n.txtPath, n.lintIconId
    FROM vProperty p
    JOIN tblKind k ON k.intKindId = p.lintKindId
    JOIN tblNode n ON n.intNodeId = p.lintNodeId
    WHERE p.ParentNodeId IS NULL AND coalesce($1, '') <> '' AND p.txtValue LIKE '%' || $1 || '%'
      AND (coalesce($4, 0) = 1 OR n.IsHidden = 0)
      AND CASE WHEN coalesce($8, 0) = 1 THEN n.IsTemplate = 1 ELSE n.IsTemplate = 0 AND n.IsRemoved = 0 END
      AND CASE WHEN coalesce($5, 0) = 1 THEN true
               WHEN coalesce($7, 0) = 1 THEN EXISTS (SELECT 1 FROM vPersonNodeRight_Read r WHERE r.liPersonId = $3 AND r.liNodeId = n.intNodeId)
               ELSE coalesce($6, 0) = 1 END
    ORDER BY length(p.txtValue), p.txtValue
    LIMIT $2
$$;

-- A print report's objects as XML (PrintReportTemplatesRepository.GetXmlNodeTreeData: each printed object a <node> of
-- its name, path, icon, class, ... and the lists below as the template's flags ask, 1 or 0 each: Flag of
-- Models/AM/Objects/ObjectAM.cs). Each gives the elements of its list, which the query names. Internal.fnXmlPropList:
-- an object's properties, each a <prop> of its value, kind, kindcode and own (0: the value of an object above it), as
-- GetXmlNonDbUserData writes a person's; its own ones (own), those it inherits (inherited). Nothing in the code tells
-- what inheritedInfo, ownInfo and specialInfo add: nothing here.
CREATE OR REPLACE FUNCTION internal.fnXmlPropList(nodeId integer, own integer, inherited integer, inheritedInfo integer,
    ownInfo integer, specialInfo integer) RETURNS xml LANGUAGE sql STABLE AS $$
    SELECT xmlagg(xmlelement(name prop, xmlforest(p.txtValue AS value, k.txtName AS kind, k.intKindCode AS kindcode,
        CASE WHEN p.ParentNodeId IS NULL THEN 1 ELSE 0 END AS own)) ORDER BY k.intOrder, k.txtName)
    FROM tblProperty p JOIN tblKind k ON k.intKindId = p.lintKindId
    WHERE p.lintNodeId = $1 AND CASE WHEN p.ParentNodeId IS NULL THEN $2 ELSE $3 END = 1
$$;

-- Internal.fnXmlNoticeList: an object's notes (not removed), each a <notice> of its date, person, subject and text.
CREATE OR REPLACE FUNCTION internal.fnXmlNoticeList(nodeId integer) RETURNS xml LANGUAGE sql STABLE AS $$
    SELECT xmlagg(xmlelement(name notice, xmlforest(n.dteDateTime AS date, p.sPerson AS person, n.txtSubject AS subject,
        n.txtDesc AS text)) ORDER BY n.dteDateTime)
    FROM tblNotice n LEFT JOIN tPerson p ON p.iPersonId = n.liPersonId
    WHERE n.lintNodeId = $1 AND n.RemovedDate IS NULL
$$;

-- Internal.fnXmlHistoryList: an object's moves (not removed), each a <history> of its date, person, from and to (the
-- names of the objects it left and went to).
CREATE OR REPLACE FUNCTION internal.fnXmlHistoryList(nodeId integer) RETURNS xml LANGUAGE sql STABLE AS $$
    SELECT xmlagg(xmlelement(name history, xmlforest(h.dteDateTime AS date, p.sPerson AS person, h.txtOp2NodeName AS "from",
        h.txtOpNodeName AS "to")) ORDER BY h.dteDateTime)
    FROM tblHistory h LEFT JOIN tPerson p ON p.iPersonId = h.liPersonId
    WHERE h.lintNodeId = $1 AND h.RemovedDate IS NULL
$$;

-- Internal.fnXmlSwList: the products installed on a computer (not uninstalled), each a <sw> of its name and the date.
CREATE OR REPLACE FUNCTION internal.fnXmlSwList(nodeId integer) RETURNS xml LANGUAGE sql STABLE AS $$
    SELECT xmlagg(xmlelement(name sw, xmlforest(p.FullName AS name, i.Installed AS installed)) ORDER BY p.FullName)
    FROM tblInstHist i JOIN tblProduct p ON p.intProductId = i.lintProductId
    WHERE i.lintComputerNodeId = $1 AND i.Uninstalled IS NULL
$$;

-- An object as a <node> of the form the query gives its objects, with the lists asked, its software and, with
-- children, its objects (fnXmlNodeList); fnXmlNodeList's and fnXmlResponsibleList's objects.
CREATE OR REPLACE FUNCTION internal.fnXmlNode(nodeId integer, own integer, inherited integer, inheritedInfo integer, ownInfo integer,
    specialInfo integer, notice integer, history integer, children integer) RETURNS xml LANGUAGE plpgsql STABLE AS $$
BEGIN
    RETURN (SELECT xmlelement(name node, xmlforest(n.txtName AS name, n.txtPath AS path, i.txtDesc AS icon, n.lintClassId AS classid,
        c.bComputer AS computer, n.IsHidden AS hidden, n.intState AS state, n.bolAutoUpdate AS autoupdate,
        n.bolIgnoreDifferences AS ignoredifferences, c.txtClass AS class,
        CASE WHEN own = 1 OR inherited = 1 THEN internal.fnXmlPropList(nodeId, own, inherited, inheritedInfo, ownInfo, specialInfo) END AS proplist,
        CASE WHEN notice = 1 THEN internal.fnXmlNoticeList(nodeId) END AS noticelist,
        CASE WHEN history = 1 THEN internal.fnXmlHistoryList(nodeId) END AS historylist,
        internal.fnXmlSwList(nodeId) AS swlist,
        CASE WHEN children = 1 THEN internal.fnXmlNodeList(nodeId, own, inherited, inheritedInfo, ownInfo, specialInfo, notice, history) END AS nodelist))
    FROM tblNode n JOIN vClass c ON c.intClassId = n.lintClassId LEFT JOIN tblIcon i ON i.intIconId = n.lintIconId
    WHERE n.intNodeId = fnXmlNode.nodeId);
END $$;

-- Internal.fnXmlNodeList: the objects under an object (active ones), with theirs in turn.
CREATE OR REPLACE FUNCTION internal.fnXmlNodeList(nodeId integer, own integer, inherited integer, inheritedInfo integer,
    ownInfo integer, specialInfo integer, notice integer, history integer) RETURNS xml LANGUAGE sql STABLE AS $$
    SELECT xmlagg(internal.fnXmlNode(n.intNodeId, $2, $3, $4, $5, $6, $7, $8, 1) ORDER BY n.txtName)
    FROM tblNode n WHERE n.lintParentId = $1 AND n.IsActive = 1
$$;

-- Internal.fnXmlResponsibleList: the objects (active ones) whose responsible person (kind 145) is the object.
CREATE OR REPLACE FUNCTION internal.fnXmlResponsibleList(nodeId integer, own integer, inherited integer, inheritedInfo integer,
    ownInfo integer, specialInfo integer, notice integer, history integer) RETURNS xml LANGUAGE sql STABLE AS $$
    SELECT xmlagg(internal.fnXmlNode(n.intNodeId, $2, $3, $4, $5, $6, $7, $8, 0) ORDER BY n.txtName)
    FROM tblNode n
    WHERE n.IsActive = 1 AND n.intNodeId IN (SELECT p.lintNodeId FROM tblProperty p JOIN tblKind k ON k.intKindId = p.lintKindId
                                             WHERE k.intKindCode = 145 AND p.NodeIdValue = $1)
$$;

-- The licence a person draws (the users' lists): a person with rights in a section draws the
-- licence of tString 70 when a section of theirs makes its people draw a solver licence (a guest
-- has access to it through an SLA, or ForceUseSolverLicense), else that of tString 69, as the
-- section rights list shows it. Made when api_sd.sql made vSectionRightsPerson and vSlaAccess.
SELECT to_regclass('vsectionrightsperson') IS NOT NULL AND to_regclass('vslaaccess') IS NOT NULL AS have_section_rights \gset
\if :have_section_rights
CREATE OR REPLACE VIEW vUserLicence AS
SELECT r.PersonId, s.mString AS LicenceType
FROM (SELECT sr.PersonId,
             max(CASE WHEN hs.ForceUseSolverLicense = 1
                        OR EXISTS (SELECT 1 FROM vSlaAccess a JOIN tPerson g ON g.iPersonId = a.liSlaAccessPersonId AND g.bPersonGuest = 1
                                   WHERE a.liSlaAccessHdSectionId = hs.iHdSectionId) THEN 1 ELSE 0 END) AS SolverLicence
      FROM vSectionRightsPerson sr
      JOIN tHdSection hs ON hs.iHdSectionId = sr.liHdSectionRightsHdSectionId AND hs.dHdSectionRemoved IS NULL
      GROUP BY sr.PersonId) r
JOIN tString s ON s.iStringId = 69 + r.SolverLicence;
\endif

-- Objects a request may be about (Models/tblNode.cs): active objects whose name or path holds the
-- sample, of the classes in classIds (a comma list; all when null or empty), the requester's assets
-- (under the requester's asset user, or the requester responsible for them, kind 145) first; with
-- object rights in use (tblSystemSetting.bolNode_Rights) only those the person may read and the
-- requester's. skip and top page the list; ItemOrder is the order.
CREATE OR REPLACE FUNCTION ftDeviceSearch(sample citext, skip integer, top integer, personId integer, requesterId integer, classIds text)
RETURNS TABLE (DeviceId integer, DeviceName citext, DeviceInfo citext, DevicePath citext, DeviceIconId integer, ItemOrder bigint)
LANGUAGE sql STABLE AS $$
    WITH own AS (
        SELECT np.lintNodeId AS NodeId FROM vAssetUserPerson u JOIN tblNodeParent np ON np.lintParentNodeId = u.NodeId WHERE u.PersonId = $5
        UNION
        SELECT p.lintNodeId FROM vAssetUserPerson u JOIN vPropertyKindInherited p ON p.intKindCode = 145 AND p.NodeIdValue = u.NodeId WHERE u.PersonId = $5
    ), found AS (
        SELECT n.intNodeId, n.txtName, c.txtClass, n.txtPath, n.lintIconId, CASE WHEN n.intNodeId IN (SELECT NodeId FROM own) THEN 0 ELSE 1 END AS Own
        FROM tblNode n JOIN vClass c ON c.intClassId = n.lintClassId
        WHERE n.IsActive = 1 AND n.IsHidden = 0
          AND (coalesce($1, '') = '' OR n.txtName LIKE '%' || $1 || '%' OR n.txtPath LIKE '%' || $1 || '%')
          AND (coalesce($6, '') = '' OR n.lintClassId IN (SELECT trim(x)::integer FROM unnest(string_to_array($6, ',')) x WHERE trim(x) ~ '^[0-9]+$'))
          AND (coalesce((SELECT max(bolNode_Rights) FROM tblSystemSetting), 0) = 0
               OR n.intNodeId IN (SELECT NodeId FROM own)
               OR EXISTS (SELECT 1 FROM vPersonNodeRight_Read r WHERE r.liPersonId = $4 AND r.liNodeId = n.intNodeId))
    )
    SELECT intNodeId, txtName, (coalesce(txtClass, '') || ': ' || coalesce(txtName, ''))::citext, txtPath, lintIconId,
           row_number() OVER (ORDER BY Own, txtName, intNodeId)
    FROM found
    ORDER BY Own, txtName, intNodeId
    OFFSET coalesce($2, 0) LIMIT $3
$$;

-- Views over the dictionary of asset management (tblDict of api_common.sql); made only when that
-- table is there (psql: createdb.sh runs these files with psql).
SELECT to_regclass('tbldict') IS NOT NULL AS have_tbldict \gset
\if :have_tbldict

-- Each class in each language: its name in the dictionary and the translation of it.
CREATE OR REPLACE VIEW vClassLoc AS
SELECT c.intClassId AS lintClassId, l.iLocaleId AS ClassLocaleId, coalesce(d.txtText, c.txtClass) AS txtText,
       coalesce(z.mLocalization, d.txtText, c.txtClass) AS LocalizedText
FROM tblClass c
LEFT JOIN tblDict d ON d.lintClassId = c.intClassId
CROSS JOIN tLocale l
LEFT JOIN tLocalization z ON z.sTable = 'tblClass' AND z.sAttribute = 'txtClass' AND z.iRecordId = c.intClassId AND z.iLocaleId = l.iLocaleId;

-- Asset management documents with the names of what they refer to: the kind, the reseller, the
-- objects handed over from and to, the people who created, removed and signed them, and the
-- number of files attached (txtLink).
CREATE OR REPLACE VIEW wDocument AS
SELECT d.*, d.lintDocumentKindId AS intDocumentKindId, dk.txtText AS txtDocumentKind,
       c.txtName AS txtResellerCompany, src.txtName AS txtSrcNodeName, dst.txtName AS txtDestNodeName,
       cp.sPerson AS sCreatedPersonName, rp.sPerson AS sRemovedPersonName, sp.sPerson AS SignedBy,
       (SELECT count(*)::integer FROM tDocument f WHERE f.AMDocumentId = d.id) AS txtLink
FROM tblDocument d
LEFT JOIN tblDict dk ON dk.lintDocumentKindId = d.lintDocumentKindId
LEFT JOIN tblCompany c ON c.intCompanyId = d.lintResellerCompanyId
LEFT JOIN tblNode src ON src.intNodeId = d.lintSrcNodeId
LEFT JOIN tblNode dst ON dst.intNodeId = d.lintDestNodeId
LEFT JOIN tPerson cp ON cp.iPersonId = d.liCreatedPersonId
LEFT JOIN tPerson rp ON rp.iPersonId = d.liRemovedPersonId
LEFT JOIN tPerson sp ON sp.iPersonId = d.SignPersonId;

CREATE OR REPLACE VIEW vDocument AS
SELECT * FROM wDocument;

\endif
