/*
 * Defines integer codes for page and dialog kinds. Each member carries a DescriptionAttribute from
 * System.ComponentModel that holds Czech caption text, which can be read by reflection from the
 * enum field. A member without an initializer takes the previous value plus one, starting from 0.
 * Explicit initializers restart that count, which splits the codes into three blocks: 0 to 54,
 * 1000 to 1091 and 2000 to 2028, each with some gaps. Several members share one caption, so a
 * caption does not identify a member. The last four members are aliases that reuse existing values
 * and add no new codes.
 */
using System.ComponentModel;

namespace Mimerex.ServiceDesk.ServiceDeskWebApp.Models.Commands
{
    /// <summary>
    /// Rozlišuje jakým způsobem se má používat CommandsViewModel pro konkrétní stránku.
    /// </summary>    
    public enum CommandsForPage
    {
        /// <summary>
        /// TicketIndex is first and has no initializer, so it is 0, and the members below it count
        /// up to ActEdit at 10. Inserting a member anywhere in this run raises every later value in
        /// the run by one. Two inserts would push ActEdit to 12, the same value as
        /// KnowledgeBaseIndex, and C# accepts that without error.
        /// </summary>
        [Description("Detail požadavku")]
        TicketIndex,

        /// <summary>
        /// TicketsIndex, TicketsIndexWithDetail and TicketIndexRelationsTab (1, 2 and 3) share this
        /// caption, so the caption alone cannot tell them apart.
        /// </summary>
        [Description("Požadavky")]
        TicketsIndex,

        [Description("Požadavky")]
        TicketsIndexWithDetail,

        [Description("Požadavky")]
        TicketIndexRelationsTab,

        /// <summary>
        /// NewTicket is 4, the value the Sd_TicketNew alias also takes.
        /// </summary>
        [Description("Nový požadavek")]
        NewTicket,

        [Description("Aktivity")]
        TicketsMultiSelect,

        [Description("Uložit | Zavřít okno")]
        SubmitOkAndCancel,

        /// <summary>
        /// OnlySubmitOk is 7, the same value as the SubmitOk alias, so a switch cannot have case
        /// labels for both names.
        /// </summary>
        [Description("Uložit")]
        OnlySubmitOk,

        [Description("Uložit | Příloha")]
        SubmitOkAndAttachment,

        [Description("Odeslat | Příloha")]
        SubmitSendAndAttachment,

        [Description("Upravit aktivitu")]
        ActEdit,

        /// <summary>
        /// KnowledgeBaseIndex is fixed at 12, so no member uses 11, and NewKnowledge through
        /// OvertimeDisposal follow as 13 through 21.
        /// </summary>
        [Description("Znalostní báze")]
        KnowledgeBaseIndex = 12,

        [Description("Vytvořit článek")]
        NewKnowledge,

        [Description("Správa článků znalostní báze")]
        ManageKnowledge,

        [Description("Znalostní báze")]
        IndexKnowledge,

        [Description("Správa novinek")]
        ManageNews,

        [Description("Novinky")]
        IndexNews,

        /// <summary>
        /// IndexNew is 18 and shares its caption with IndexNews at 17.
        /// </summary>
        [Description("Novinky")]
        IndexNew,

        [Description("Nový příspěvek novinek")]
        NewNewsPost,

        [Description("Docházka")]
        AttendanceIndex,

        [Description("Vyúčtování")]
        OvertimeDisposal,

        /// <summary>
        /// TeamManagement is fixed at 23, leaving 22 unassigned, and PersonEdit through
        /// ApproveOrReject run from 24 to 28.
        /// </summary>
        [Description("Správa týmů")]
        TeamManagement = 23, 

        [Description("Editace osoby")]
        PersonEdit,

        [Description("Vytvoření uživatele někým jiným")]
        PersonCreate,  
        
        [Description("Uložit")]
        OnlySubmitSave,

        [Description("Podpisy")]
        Signatures,

        [Description("Podpis vyúčtování")]
        ApproveOrReject,  
        
        /// <summary>
        /// OnlySubmitSend is fixed at 30, leaving 29 unassigned, and Empty through NewLinkedTicket
        /// run from 31 to 35.
        /// </summary>
        [Description("Odeslat")]
        OnlySubmitSend = 30,

        [Description("v Modulu nebo Aktivitě: předmět | čas | umístění")]
        Empty,

        [Description("Šablóny požadavků")]
        TicketTemplates,

        [Description("Připojit doklad")]
        Attachment,

        [Description("Editor formulářů")]
        SectionCatalog,

        /// <summary>
        /// NewLinkedTicket is 35, the value of the Sd_TicketNewLinked alias.
        /// </summary>
        [Description("Propojení se z požadavku")]
        NewLinkedTicket,

        /// <summary>
        /// Diary is fixed at 37, leaving 36 unassigned, and the members up to ActDetail run from 38
        /// to 46.
        /// </summary>
        [Description("Deník")]
        Diary = 37, 

        [Description("Výběr dokumentu/článku/příspěvku novinek")]
        ManageKnowledgeSingleSelect, 

        [Description("Manager articles.")]
        ManageNewsSingleSelect,

        [Description("Využito v editoru podpisů")]
        TicketTemplatesSingleSelect,

        [Description("Šablóny požadavků - manuální Výběr šablóny")]
        SignatureSelect,

        [Description("Absence")]
        PersonAbsence,

        [Description("Využitý kolíčky Single select Tým")]
        TeamManagementSelect,

        [Description("Vlastní formuláře")]
        CustomForms,                    

        [Description("Výběr užitý v detailu žádosti o vyúčtování")]
        OvertimeDisposalSingleSelect,

        [Description("Detail aktivity")]
        ActDetail,
        
        /// <summary>
        /// TicketsIndexObjectsTab is fixed at 48, so 47 is unassigned, and NewAct and
        /// TicketTemplatesMultiSelect follow as 49 and 50.
        /// </summary>
        [Description("Attachments a Approvals tab in object detail.")]
        TicketsIndexObjectsTab = 48,

        [Description("Detail aktivity")]
        NewAct,

        [Description("Vybrané šablony v dialogu Modulu aktivity")]
        TicketTemplatesMultiSelect,

        /// <summary>
        /// TicketsIndexApprovalsTab is fixed at 54, the highest value in the low block, and 51 to
        /// 53 are unassigned.
        /// </summary>
        [Description("Schvalování v dialogu Modulu aktivity")]
        TicketsIndexApprovalsTab = 54,

        //CM
        [Description("Uživatelé")]
        UsersIndex = 1000,
        /// <summary>
        /// UserSingleSelect follows UsersIndex, which is fixed at 1000, so it is 1001. The run
        /// continues without gaps through ApprovalItems at 1048.
        /// </summary>
        [Description("Uživatelé - Single select")]
        UserSingleSelect,
        [Description("Uživatelé - Multi select")]
        UserMultiSelect,
        [Description("Uživatelé - detail uživatele")]
        UserIndex,

        [Description("O oprávněních k sekcím")]
        SectionRightsIndex,
        [Description("O oprávněních k sekcím - Single select")]
        SectionRightsSingleSelect,
        [Description("O oprávněních k sekcím - Multi select")]
        SectionRightsMultiSelect,

        [Description("Sekce")]
        SectionIndex,
        [Description("Sekce - Single select")]
        SectionSingleSelect,
        [Description("Sekce - Multi select")]
        SectionMultiSelect,
        [Description("Sekce - detail sekce")]
        SectionDetail,

        [Description("Skupiny")]
        GroupsIndex,
        [Description("Skupina - detail skupiny")]
        GroupIndex,
        [Description("Skupina - členové")]
        MembersIndex,
        [Description("Skupina - členství")]
        MembershipIndex,

        [Description("O oprávněních")]
        UserOrRoleRightsIndex,
        [Description("O oprávněních - Single select")]
        UserOrRoleRightsSingleSelect,
        [Description("O oprávněních - MultiSelect")]
        UserOrRoleRightsMultiSelect,

        [Description("Členové")]
        MembershipSelect,
        [Description("Členové")]
        MembersSelect,

        [Description("Organizace")]
        OrganizationsIndex,

        [Description("Časy podpory")]
        OpeningHoursIndex,
        [Description("Časy podpory-týdenní plán")]
        WeekOpeningHours,
        [Description("Časy podpory-výjimky")]
        OpeningHoursExceptions,

        [Description("Integrované ověřování")]
        IntegratedAuthentication,
        [Description("Procesy")]
        ProcessesIndex,

        [Description("Bloky")]
        TicketColumnsIndex,
        [Description("Pravidla infokanálu")]
        ReceivedMessageRulesIndex,
        [Description("Pravidla infokanálu - single select")]
        ReceivedMessageRuleSingleSelect,
        [Description("Pravidla infokanálu - multi select")]
        ReceivedMessageRulesMultiSelect,

        [Description("Informace o Helpware")]
        LicenseIndex,

        [Description("SLA")]
        SlasIndex,
        [Description("SLA - single select")]
        SlaSingleSelect,
        [Description("SLA - multi select")]
        SlasMultiSelect,

        //editor SLA
        [Description("SLA")]
        SlaAlertRulesIndex,
        /// <summary>
        /// SlaIndex is 1035 and shares the SLA caption with SlasIndex at 1031 and
        /// SlaAlertRulesIndex at 1034. The single select and multi select SLA captions each repeat
        /// on four members below.
        /// </summary>
        [Description("SLA")]
        SlaIndex,
        [Description("SLA - single select")]
        SlaAlertRulesSingleSelect,
        [Description("SLA - multi select")]
        SlaAlertRulesMultiSelect,

        [Description("SLA - nastavení pro charakteristiky")]
        SlasRightsIndex,
        [Description("SLA - single select")]
        SlasRightsSingleSelect,
        [Description("SLA - multi select")]
        SlasRightsMultiSelect,

        [Description("SLA - nastavení pro sekce")]
        SectionSlasRightsIndex,
        [Description("SLA - single select")]
        SectionSlasRightsSingleSelect,
        [Description("SLA - multi select")]
        SectionSlasRightsMultiSelect,


        [Description("Přechody")]
        WorkflowIndex,
        [Description("Jazyky a časová pásma")]
        LanguagesAndTimeZone,
        [Description("Všeobecné nastavení")]
        SettingsSDGeneral,
        [Description("Schvalování")]
        ApprovalSchemesIndex,
        [Description("Schéma")]
        ApprovalItems, 

        /// <summary>
        /// CustomItemsIndex is fixed at 1050, leaving 1049 unassigned, and the run continues to
        /// NodeSecurity at 1059.
        /// </summary>
        [Description("Vlastní položky")]
        CustomItemsIndex = 1050,
        [Description("Vlastní položka")]
        CustomItemIndex,
        [Description("Textové popisky")]
        CustomItemColumnValues,

        [Description("Profily SW")]
        SWProfilesIndex,
        [Description("Profil SW")]
        SWProfileIndex,
        [Description("Produkty")]
        ProductsIndex,
        [Description("Produkty - single select")]
        ProductsMultiselect,

        [Description("Servery")]
        ServersIndex,

        [Description("Síťové skenování")]
        NetScanIndex,
        [Description("Právo skenovat konkrétní uzel")]
        NodeSecurity,

        /// <summary>
        /// AssetCheckSettingsIndex is fixed at 1061, leaving 1060 unassigned, and the members after
        /// it run without gaps to AdvancedIndex at 1091.
        /// </summary>
        [Description("Nastavení kontroly aktiv")]
        AssetCheckSettingsIndex = 1061,
        [Description("Kontrola aktiv")]
        AssetCheckView,

        [Description("Detekce")]
        DetectProfilesIndex,
        [Description("Detail detekčního profilu")]
        DetectProfileIndex,
        [Description("Personální vytížení")]
        WorkLoads, 

        [Description("Periodická výstraha")]
        PeriodicAlertsIndex, 

        [Description("Tiskové šablony")]
        PrintReportTemplatesIndex,
        [Description("Prováděné akce")]
        CommandsForReceivedMessageRuleDetail,

        [Description("Detail schéma")]
        ApprovalSchemeDetail,

        [Description("Formuláře")]
        NewFormEditorIndex,
        [Description("Sekce a Filtrování")]
        ImportSections,

        [Description("LS bezpečnost")]
        SoftwareLicenseSecurityIndex,        
        [Description("Aplikace")]
        ApplicationsIndex,
        [Description("Aplikace - detail")]
        ApplicationIndex,
        [Description("Skripty")]
        ScriptsIndex,
        [Description("Jméno a obsah skriptu")]
        ScriptEdit,
        [Description("Obsah skriptu")]
        CodeEditor,
        [Description("SCCM připojení")]
        SccmConnectionsIndex,
        [Description("Složky na dokumenty")]
        DocumentFoldersIndex,
        [Description("Složky na dokumenty - nastavení práv")]
        DocumentFolderRightsIndex,
        [Description("Typy odkazů")]
        LinkTypesIndex,
        [Description("Ikonky")]
        AmIconsIndex,
        [Description("Pravidla pro vazby požadavků")]
        RelatedTicketRulesIndex,
        [Description("Definice vlastností")]
        PropertyDefinitionsIndex,
        [Description("Bezpečnost položek vlastností")]
        PropertySecurity,

        [Description("Dotazy do dat")]
        DataQueriesIndex,
        [Description("Práva dotazů do dat")]
        DataQueryPermissions,
        [Description("Výsledek dotazu do dat")]
        DataQueryResult,

        [Description("Detail organizace")]
        OrganizationIndex,
        
        [Description("Webové háky")]
        WebhooksIndex,
         
        [Description("Pokročilé volby")]
        AdvancedIndex,

        /// <summary>
        /// ObjectDetailProperties is fixed at 2000 and opens the last block, which runs to
        /// SoftwareLicensesRelatedLicenses at 2028.
        /// </summary>
        [Description("Vlastnosti")]
        ObjectDetailProperties = 2000,

        [Description("Stromy")]
        ObjectsTreeIndex, 

        [Description("Souvisejicí požadavky")]
        ObjectDetailRelatedTickets,

        [Description("Deník")]
        ObjectDetailDiary,

        [Description("Propojení")]
        LinkDiagramIndex, 

        [Description("Tabulka objektů")]
        ObjectsTableIndex,

        [Description("Tisk objektů")]
        ObjectPrintPreview,

        /// <summary>
        /// LinkDiagramObjectSelected is 2007 and LinkDiagramEdgeSelected is 2008, and both share
        /// the caption of LinkDiagramIndex at 2004.
        /// </summary>
        [Description("Propojení")]
        LinkDiagramObjectSelected, 

        [Description("Propojení")]
        LinkDiagramEdgeSelected,

        [Description("Můj majetek")]
        MyAssetIndex,

        [Description("Podřízené objekty")]
        ObjectDetailChildOjects,

        [Description("Dokumenty")]
        DocumentsIndex,

        [Description("Přílohy")]
        DocumentsDetailAttachments,

        [Description("Propojené objekty")]
        DocumentsDetailObjects,

        [Description("Propojené licence")]
        DocumentsDetailLicenses,

        [Description("Přílohy")]
        ObjectDetailAttachments,

        [Description("Vlastní")]
        ObjectDetailCustom,

        [Description("Můj majetek")]
        MyAssetDisplay,

        [Description("Software Licence")]
        SoftwareLicensesIndex,

        [Description("Detail software licence")]
        SoftwareLicenseDetail,

        [Description("Produkty")]
        SoftwareLicensesDetailProducts,

        [Description("Přílohy")]
        SoftwareLicensesDetailAttachments,

        [Description("Přiřazení")]
        SoftwareLicensesDetailAssignment,

        [Description("Software")]
        ObjectDetailSoftware,

        [Description("Software")]
        SoftwareIndex,

        [Description("Detail produktu")]
        ProductDetailObjects,

        [Description("Detail")]
        ProductDetail,

        [Description("Komponenty")]
        ProductDetailComponents,

        [Description("Povolená užití")]
        SoftwareLicensesRelatedLicenses,

        /// <summary>
        /// Names the new-request pages use for the pages above: the same values.
        /// </summary>
        SubmitOk = OnlySubmitOk,
        /// <summary>
        /// SubmitAndAttachment has the value 8 of SubmitOkAndAttachment. Because the two share a
        /// value, Enum.ToString on 8 may return either name, and only the SubmitOkAndAttachment
        /// field carries a Description attribute with the caption.
        /// </summary>
        SubmitAndAttachment = SubmitOkAndAttachment,
        /// <summary>
        /// Sd_TicketNew equals NewTicket (4), so parsing either name gives the same value.
        /// </summary>
        Sd_TicketNew = NewTicket,
        /// <summary>
        /// Sd_TicketNewLinked equals NewLinkedTicket (35) and, like the other aliases, adds no new
        /// code.
        /// </summary>
        Sd_TicketNewLinked = NewLinkedTicket
    }   
	
}
