namespace Mimerex.API.Common.Repository
{
    /// <summary>
    /// The settings of the database (tProperty) that the administration edits, each as a typed
    /// value.
    /// </summary>
    public interface IPropertyRepository
    {
        IPropertyValue<string> AM_Query_PreferredProperties { get; set; }
        IPropertyValue<string> AssetManagement_TransferProtocol_PageSettings { get; set; }
        IPropertyValue<bool> AutoSubmittedEmails_Detect { get; set; }
        IPropertyValue<string> AutoSubmittedEmails_Subjects { get; set; }
        IPropertyValue<int> Log_TenantDiagnosticsLog_RetentionDays { get; set; }
        IPropertyValue<int> Log_TenantSecurityChangeLog_RetentionDays { get; set; }
        IPropertyValue<int> Log_TenantSigninLog_RetentionDays { get; set; }
        IPropertyValue<string> MailerDaemons { get; set; }
        IPropertyValue<int> ServiceDesk_Requests_AutoUpdateIntervalSeconds { get; set; }
        IPropertyValue<int> ServiceDeskAIAssistant_CalculateVectorsHours { get; set; }
        IPropertyValue<int> ServiceDeskAIAssistant_CalculateVectorsMaxCount { get; set; }
        IPropertyValue<int> ServiceDeskAIAssistant_CompareTicketCountInService { get; set; }
        IPropertyValue<int> ServiceDeskAIAssistant_CompareTicketCountOutsideService { get; set; }
        IPropertyValue<string> GlobalAttachmentBlacklist { get; set; }
        IPropertyValue<string> GlobalAttachmentWhitelist { get; set; }
        IPropertyValue<int> AutoLogoutMinutes { get; set; }
        IPropertyValue<string> CAPTCHAPrivateKey { get; set; }
        IPropertyValue<string> CAPTCHAPublicKey { get; set; }
        IPropertyValue<bool> WebApp_MainMenuHide_KnowledgeBase { get; set; }
        IPropertyValue<bool> WebApp_MainMenuHide_News { get; set; }
        IPropertyValue<bool> WebApp_Settings_InstallApplications_ShowAmAgentLink { get; set; }
        IPropertyValue<bool> SharepointLinksEnabled { get; set; }
        IPropertyValue<bool> WebApp_UserMenuHide_MyAsset { get; set; }
        IPropertyValue<bool> WebApp_UserMenuHide_TeamManagement { get; set; }
        IPropertyValue<bool> WebApp_UserMenuHide_Settings { get; set; }
    }
}
