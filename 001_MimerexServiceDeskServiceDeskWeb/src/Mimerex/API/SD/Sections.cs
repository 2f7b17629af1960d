using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Dapper;
using Mimerex.API.SD.Model.XmlExport;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Infrastructure.Data;
using Mimerex.ServiceDesk.ServiceDeskWebApp.Resources;

namespace Mimerex.API.SD
{
    /// <summary>
    /// Section trees to and from XML files (MimerexConfigurationXmlModel).
    /// </summary>
    public static class Sections
    {
        private class SectionRow
        {
            public int iHdSectionId { get; set; }
            public int? liHdSectionParentHdSectionId { get; set; }
            public string sHdSection { get; set; }
            public string sHdSectionShort { get; set; }
            public string mHdSectionDesc { get; set; }
            public string ProcessName { get; set; }
            public string sHdSectionEmail { get; set; }
            public string Keywords { get; set; }
            public string TicketNameTemplate { get; set; }
            public string sHdSectionMessageTagPrefix { get; set; }
            public string sHdSectionMessageTagSuffix { get; set; }
            public double? nHdSectionOrder { get; set; }
            public bool bHdSectionFolder { get; set; }
            public bool InheritRights { get; set; }
        }

        /// <summary>
        /// The section (with includeSubTree also its subsections), or all sections without one,
        /// as an XML file; removed sections are left out.
        /// </summary>
        public static Stream Export(int? sectionId, bool includeSubTree)
        {
            List<SectionRow> rows;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                rows = scope.Connection.Query<SectionRow>(@"
SELECT S.iHdSectionId, S.liHdSectionParentHdSectionId, S.sHdSection, S.sHdSectionShort, S.mHdSectionDesc, TT.TicketType AS ProcessName,
    S.sHdSectionEmail, S.Keywords, S.TicketNameTemplate, S.sHdSectionMessageTagPrefix, S.sHdSectionMessageTagSuffix, S.nHdSectionOrder,
    S.bHdSectionFolder, S.InheritRights
FROM tHdSection S LEFT JOIN TicketType TT ON TT.id = S.TicketTypeId
WHERE S.dHdSectionRemoved IS NULL
ORDER BY S.iHdSectionId", null, scope.Transaction).ToList();
            }
            if (sectionId != null)
            {
                var chosen = new List<SectionRow>(rows.Where(r => r.iHdSectionId == sectionId));
                for (int i = 0; includeSubTree && i < chosen.Count; i++)
                    chosen.AddRange(rows.Where(r => r.liHdSectionParentHdSectionId == chosen[i].iHdSectionId && !chosen.Contains(r)));
                rows = chosen;
            }
            var ids = new HashSet<int>(rows.Select(r => r.iHdSectionId));
            var model = new MimerexConfigurationXmlModel
            {
                Version = "1",
                Sections = rows.Select(r => new SectionXmlModel
                {
                    Id = r.iHdSectionId,
                    ParentId = r.liHdSectionParentHdSectionId != null && ids.Contains(r.liHdSectionParentHdSectionId.Value) ? r.liHdSectionParentHdSectionId : null,
                    Name = r.sHdSection,
                    ShortName = r.sHdSectionShort,
                    Description = r.mHdSectionDesc,
                    Process = r.ProcessName,
                    Email = r.sHdSectionEmail,
                    Keywords = r.Keywords,
                    TicketNameTemplate = r.TicketNameTemplate,
                    MessageTagPrefix = r.sHdSectionMessageTagPrefix,
                    MessageTagSuffix = r.sHdSectionMessageTagSuffix,
                    Order = r.nHdSectionOrder,
                    Folder = r.bHdSectionFolder,
                    InheritRights = r.InheritRights
                }).ToList()
            };
            var stream = new MemoryStream();
            new XmlSerializer(typeof(MimerexConfigurationXmlModel)).Serialize(stream, model);
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Checks a file before it is imported under the parent section (at the top without one):
        /// the parent exists, every section has a name, its parent is in the file, its process
        /// exists and no section is its own ancestor.
        /// </summary>
        public static ImportViewModel ValidateBeforeImport(int? parentSectionId, MimerexConfigurationXmlModel config, int personId)
        {
            var result = new ImportViewModel { ParentSectionId = parentSectionId };
            if (config == null || config.Sections == null || !config.Sections.Any())
            {
                result.Errors.Add(Localization.InvalidValue);
                return result;
            }
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                if (parentSectionId != null && scope.Connection.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM tHdSection WHERE iHdSectionId = @parentSectionId AND dHdSectionRemoved IS NULL", new { parentSectionId }, scope.Transaction) == 0)
                    result.Errors.Add(Localization.RecordDoesNotExist);

                var processes = new HashSet<string>(scope.Connection.Query<string>("SELECT TicketType FROM TicketType", null, scope.Transaction)
                    .Where(p => p != null), System.StringComparer.OrdinalIgnoreCase);
                var byId = config.Sections.GroupBy(s => s.Id).ToDictionary(g => g.Key, g => g.First());
                foreach (var section in config.Sections)
                {
                    string name = string.IsNullOrWhiteSpace(section.Name) ? "#" + section.Id : section.Name;
                    result.Sections.Add(name);
                    if (string.IsNullOrWhiteSpace(section.Name))
                        result.Errors.Add(name + ": " + Localization.FillInThisField);
                    if (section.ParentId != null && !byId.ContainsKey(section.ParentId.Value))
                        result.Errors.Add(name + ": " + Localization.InvalidValue);
                    if (!string.IsNullOrEmpty(section.Process) && !processes.Contains(section.Process))
                        result.Errors.Add(name + ": " + section.Process + " - " + Localization.RecordDoesNotExist);
                    var seen = new HashSet<int> { section.Id };
                    for (int? p = section.ParentId; p != null && byId.ContainsKey(p.Value); p = byId[p.Value].ParentId)
                        if (!seen.Add(p.Value))
                        {
                            result.Errors.Add(name + ": " + Localization.InvalidValue);
                            break;
                        }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates the file's sections under the parent section (at the top without one), each
        /// under the copy of its parent in the file, with its process found by name; sections
        /// that inherit rights take them from their new source. Nothing is created when the
        /// file doesn't pass ValidateBeforeImport.
        /// </summary>
        public static ImportViewModel Import(int? parentSectionId, MimerexConfigurationXmlModel config, int personId)
        {
            var result = ValidateBeforeImport(parentSectionId, config, personId);
            if (!result.Valid)
                return result;
            using (ScopeInfo scope = ConnectionScope.Get())
            {
                var created = new Dictionary<int, int>();
                var pending = config.Sections.ToList();
                while (pending.Any())
                {
                    var ready = pending.Where(s => s.ParentId == null || created.ContainsKey(s.ParentId.Value)).ToList();
                    foreach (var section in ready)
                    {
                        int? processId = string.IsNullOrEmpty(section.Process) ? null : scope.Connection.QueryFirstOrDefault<int?>(
                            "SELECT TOP 1 id FROM TicketType WHERE TicketType = @process", new { process = section.Process }, scope.Transaction);
                        int id = scope.Connection.ExecuteScalar<int>(@"
INSERT INTO tHdSection (sHdSection, sHdSectionShort, mHdSectionDesc, TicketTypeId, sHdSectionEmail, Keywords, TicketNameTemplate,
    sHdSectionMessageTagPrefix, sHdSectionMessageTagSuffix, nHdSectionOrder, bHdSectionFolder, liHdSectionParentHdSectionId)
VALUES (@Name, @ShortName, @Description, @processId, @Email, @Keywords, @TicketNameTemplate,
    @MessageTagPrefix, @MessageTagSuffix, @Order, @folder, @parentId);
SELECT CAST(SCOPE_IDENTITY() AS INT)",
                            new
                            {
                                section.Name,
                                section.ShortName,
                                section.Description,
                                processId = processId ?? 0,
                                section.Email,
                                section.Keywords,
                                section.TicketNameTemplate,
                                section.MessageTagPrefix,
                                section.MessageTagSuffix,
                                section.Order,
                                folder = section.Folder ? 1 : 0,
                                parentId = section.ParentId != null ? created[section.ParentId.Value] : parentSectionId
                            }, scope.Transaction);
                        created[section.Id] = id;
                        result.ImportedSections.Add(section.Name);
                        if (section.InheritRights && (section.ParentId != null || parentSectionId != null))
                            Section.EnableInheritance(id, false);
                        pending.Remove(section);
                    }
                    if (!ready.Any())
                        break;
                }
            }
            return result;
        }
    }
}
