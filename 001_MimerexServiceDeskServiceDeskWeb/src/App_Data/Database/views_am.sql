-- Views and functions of asset management (api_am.sql) that read tables of the files loaded after
-- api_am.sql (tLocale and tLocalization of api_common.sql, tHdTicket of api_sd.sql, tString and the
-- entities of models.sql); this file loads after them. PostgreSQL as described at the top of
-- schema.sql.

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
RETURNS TABLE (AccountId integer, Address text, Address2 text) LANGUAGE sql STABLE AS $$
    SELECT a.iAccountId,
           concat_ws(', ', nullif(ad.Street, ''), nullif(concat_ws(' ', nullif(ad.ZIP, ''), nullif(ad.City, '')), ''), nullif(ad.Country, '')),
           concat_ws(', ', nullif(ad2.Street, ''), nullif(concat_ws(' ', nullif(ad2.ZIP, ''), nullif(ad2.City, '')), ''), nullif(ad2.Country, ''))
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
CREATE OR REPLACE FUNCTION fnGetBackupKindName(kindId integer) RETURNS text LANGUAGE sql STABLE AS $$
    SELECT k.txtName || ' (backup' || CASE WHEN i = 1 THEN '' ELSE ' ' || i END || ')'
    FROM tblKind k, generate_series(1, 1000) i
    WHERE k.intKindId = $1
      AND NOT EXISTS (SELECT 1 FROM tblKind o WHERE o.txtName = k.txtName || ' (backup' || CASE WHEN i = 1 THEN '' ELSE ' ' || i END || ')')
    ORDER BY i LIMIT 1
$$;

-- Converts the values of a kind to numbers (spConvertPropertiesToFloat) or dates
-- (spConvertPropertiesToDate): every value is kept first in a new text kind named newKindName; a
-- value that converts is written in the form the kind's type keeps (numbers with '.', dates
-- 'YYYY-MM-DD HH24:MI:SS'), one that does not is removed from the kind.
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
            d := r.txtValue::timestamp;
            UPDATE tblProperty SET txtValue = to_char(d, 'YYYY-MM-DD HH24:MI:SS') WHERE intPropertyId = r.intPropertyId;
        EXCEPTION WHEN others THEN
            DELETE FROM tblProperty WHERE intPropertyId = r.intPropertyId;
        END;
    END LOOP;
END
$$;
