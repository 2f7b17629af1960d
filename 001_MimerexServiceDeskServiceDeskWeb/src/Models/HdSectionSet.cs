/*
 * Builds one level of the requester service catalog, either for a chosen section or for the root
 * when no id is given. The constructor loads the localized section and its FAQ and news sets. It
 * then reads the child sections from a stored procedure and keeps only those on the path to a
 * service the current person has SLA access to; that set of ids is cached per person. LastSection
 * and EmptySet summarize the filtered result, and Section lazily reloads the section by its id.
 */
using Mimerex.API.Utils;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Database;
using Dapper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models
{
    public class HdSectionSet
    {
        private int? _id;
        private tHdSection _section;

        public int? IDpick { get; set; }
        public bool LastSection { get; private set; }
        public tHdSection actualSection { get; set; }
        public bool EmptySet { get; private set; }

        public KnowledgeFAQSet knowledgeFaqSet { get; set; }
        public NewsFAQSet newsFaqSet { get; set; }

        public bool CurrentPersonIsRequester { get; set; }

        public IEnumerable<tHdSection> SectionList;

        public HdSectionSet(int? id)
        {
            _id = id;
            this.LastSection = false;
            this.IDpick = null;
            IEnumerable<int> servicesRequiredForCorrectVisibility = Enumerable.Empty<int>();

            using (var scopeInfo = ConnectionScope.Get())
            {
                if (id.HasValue)
                {
                    // FirstOrDefault leaves actualSection null when the id matches no non-removed
                    // section in the person's locale; the catalog below then lists the children of
                    // the id itself.
                    this.actualSection = scopeInfo.Connection.Query<tHdSection>(@"
                        SELECT hds.*
                        FROM vHdSectionLoc hds
                        WHERE hds.dHdSectionRemoved IS NULL and hds.iHdSectionId=@id and hds.iHdSectionLocaleId = @iLocaleId", new { id = id, iLocaleId = PersonPrincipal.Current.LocalIdentity.Details.LocaleId() }, scopeInfo.Transaction).FirstOrDefault();

                    this.CurrentPersonIsRequester = PersonPrincipal.Current.LocalIdentity.Details.HaveTicketRole(null, id, tPerson.TicketRoles.SectionRequester, true);

                    // Knowledge FAQs load only when the Kb app setting is exactly "1"; otherwise
                    // knowledgeFaqSet stays null.
                    if (ConfigurationManager.AppSettings["Kb"].CompareTo("1") == 0)
                        this.knowledgeFaqSet = new KnowledgeFAQSet(id);

                    this.newsFaqSet = new NewsFAQSet(id);
                }
                else
                {
                    this.actualSection = null;
                }

                // A section with a TargetHdSectionId shows the target's children instead: for
                // section 10 targeting 25, the catalog is read for 25.
                int? section_id = id;
                if ((this.actualSection != null) && (this.actualSection.TargetHdSectionId != null))
                {
                    section_id = this.actualSection.TargetHdSectionId;
                }

                SectionList = scopeInfo.Connection.Query<tHdSection>("Internal.spSectionCatalog", new
                {
                    hdSectionId = section_id,
                    iLocaleId = PersonPrincipal.CurrentPerson.LocaleId()
                }, scopeInfo.Transaction, true, null, System.Data.CommandType.StoredProcedure);

                //service request is usually located under processes and not in root, but it should be visible when fi there are any child services
                int currentPersonId = PersonPrincipal.CurrentPersonId;
                // The id set is computed once per person and then reused from the cache. Rows are
                // matched by their target id when they redirect, and by their own id otherwise.
                servicesRequiredForCorrectVisibility = CacheUtil.GetOrCreateCachedItem<IEnumerable<int>>(CreateCacheId(currentPersonId), () => GetRequiredServicesForCorrectVisibility(currentPersonId));
                //include only sections needed for correct visibility
                SectionList = SectionList.Where(row => servicesRequiredForCorrectVisibility.Contains(row.TargetHdSectionId == null ? row.iHdSectionId : row.TargetHdSectionId.Value));
            }

            // Where is lazy, so these Any calls are what run the visibility filter. A chosen
            // section with no visible children is the last level, and an empty root means the
            // person sees no catalog.
            if (id.HasValue && !SectionList.Any())
                LastSection = true;
            else
            {
                if (!id.HasValue && !SectionList.Any())
                    EmptySet = true;
            }
        }

        /// <summary>
        /// The key is the method name plus the person id, so person 42 gets
        /// GetRequiredServicesForCorrectVisibility_42.
        /// </summary>
        public static string CreateCacheId(int currentPersonId)
        {
            return $"{nameof(GetRequiredServicesForCorrectVisibility)}_{currentPersonId}";
        }

        /// <summary>
        /// Returns null at the root; otherwise it loads the localized section on first read and
        /// keeps it. A null lookup result is not remembered, so the lookup repeats on the next
        /// read.
        /// </summary>
        public tHdSection Section
        {
            get
            {
                if (!_id.HasValue)
                    return null;

                if (_section == null)
                    _section = tHdSection.GetLocalizedSection(_id.Value);

                return _section;
            }
        }

        /// <summary>
        /// The recursive query starts from the sections the person has SLA access to and climbs
        /// parent links toward the root. Each section it climbs from must not be removed and must
        /// be shown in the catalog. SLA access on 30, whose parent is 20 and then root 10, yields
        /// 30, 20 and 10; grouping removes duplicates reached through several branches.
        /// </summary>
        private static IEnumerable<int> GetRequiredServicesForCorrectVisibility(int personId)
        {
            using (var scopeInfo = ConnectionScope.Get())
            {
                return scopeInfo.Connection.Query<int>(@"WITH ParentSection (ParentSectionId) AS
                    (
	                    -- requester (has sla)
	                    SELECT vsa.liSlaAccessHdSectionId
                        FROM vSlaAccess vsa
	                    JOIN tHdSection S ON S.iHdSectionId = vsa.liSlaAccessHdSectionId
	                    WHERE vsa.liSlaAccessPersonId=@personId AND S.dHdSectionRemoved IS NULL AND S.ShowInServiceCatalog = 1
	
                        UNION ALL

	                    -- parent services (up to root)
                        SELECT S.liHdSectionParentHdSectionId 
                        FROM tHdSection S
                        JOIN ParentSection ps ON ps.ParentSectionId = S.iHdSectionId
                        WHERE S.liHdSectionParentHdSectionId IS NOT NULL AND S.dHdSectionRemoved IS NULL AND S.ShowInServiceCatalog = 1
                    )
                    SELECT ps.ParentSectionId SectionId
                    FROM ParentSection ps
                    JOIN tHdSection s ON ps.ParentSectionId = s.iHdSectionId 
                    GROUP BY ps.ParentSectionId, s.liHdSectionParentHdSectionId", new { personId = personId }, scopeInfo.Transaction);
            }
        }
    }
}
